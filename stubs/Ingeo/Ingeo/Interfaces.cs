// Stand-in for the Ingeo GIS COM API (type library Ingeo; Windows only, not to be had here):
// the interfaces with the members Spatial calls. Local IDs are 12 hex digits (ID-space alias and number).
using System.Collections;
using InScripting;

namespace Ingeo
{
	public interface IIngeoApplication
	{
		IIngeoDb ActiveDb { get; }
	}

	public interface IIngeoDb
	{
		/// <summary>Массив пространств идентификаторов: object[] { int псевдоним, string "{GUID}" }.</summary>
		object IDSpaces { get; }
		/// <summary>Новый набор объектов: правки в нем видны только ему до UpdateChanges.</summary>
		IIngeoMapObjects MapObjects { get; }
		bool AreaExists(string id);
		bool MapExists(string id);
		bool LayerExists(string id);
		bool StyleExists(string id);
		bool SemTableExists(string id);
		IIngeoLayer LayerFromID(string id);
		IIngeoMap MapFromID(string id);
		IIngeoStyle StyleFromID(string id);
		IIngeoRefBook RefBookFromID(string id);
		void PaintXml(IIngeoPaintSurface surface, string xml);
	}

	public interface IIngeoMapObjects
	{
		IIngeoMapObject GetObject(string id);
		IIngeoMapObject AddObject(string layerId);
		void DeleteObject(string id);
		void UpdateChanges();
		/// <summary>Объекты слоев (строка или object[] строк), для которых (отношение к объекту objectId &amp; mask) == relation.</summary>
		IIngeoMapObjectsQuery QueryByObject(object layerIds, string objectId, TIngeoContourRelation mask, TIngeoContourRelation relation);
		IIngeoMapObjectsQuery QueryByContour(object layerIds, IIngeoContour contour, TIngeoContourRelation mask, TIngeoContourRelation relation);
		IIngeoMapObjectsQuery QueryByLayers(object layerIds);
		/// <summary>Объекты слоев, задевающие прямоугольник (011 передает inside = false).</summary>
		IIngeoMapObjectsQuery QueryByRect(object layerIds, double x1, double y1, double x2, double y2, bool inside);
	}

	public interface IIngeoMapObjectsQuery
	{
		bool EOF { get; }
		string ObjectID { get; }
		void MoveNext();
	}

	public interface IIngeoMapObject
	{
		string ID { get; }
		string LayerID { get; }
		double Square { get; }
		double Perimeter { get; }
		IIngeoShapes Shapes { get; }
		IIngeoSemData SemData { get; }
	}

	public interface IIngeoShapes
	{
		int Count { get; }
		IIngeoShape this[int index] { get; }
		IIngeoShape Insert(int index, string styleId);
	}

	public interface IIngeoShape
	{
		string StyleID { get; set; }
		/// <summary>Ложь для оформления (стиль только для выделения).</summary>
		bool DefineGeometry { get; }
		IIngeoContour Contour { get; }
		void Delete();
	}

	public interface IIngeoContour
	{
		int Count { get; }
		IIngeoContourPart this[int index] { get; }
		IIngeoContourPart Insert(int index);
		void AddPartsFrom(IIngeoContour contour);
		/// <summary>Операция 0 - объединение, 1 - вычитание, 2 - пересечение (как ObnoDex.Spatial.ContourOperation).</summary>
		void Combine(object operation, IIngeoContour contour);
		double Square { get; }
		double Perimeter { get; }
		IIngeoContour BuildBufferZone(double radius);
		TIngeoContourRelation TestRelation(IIngeoContour contour);
		bool GetBounds(out double x1, out double y1, out double x2, out double y2);
	}

	/// <summary>
	/// Часть контура. Выпуклость вершины относится к ребру, которое в ней кончается (у замкнутой части
	/// вершина 0 хранит замыкающее ребро): высота дуги к половине хорды, 1 - полуокружность, плюс - вправо по ходу.
	/// </summary>
	public interface IIngeoContourPart
	{
		bool IsHole { get; }
		bool Closed { get; set; }
		double Perimeter { get; }
		double Square { get; }
		int VertexCount { get; }
		void GetVertex(int index, out double x, out double y, out double convexity);
		void SetVertex(int index, double x, double y, double convexity);
		/// <summary>Индекс -1 добавляет вершину в конец.</summary>
		void InsertVertex(int index, double x, double y, double convexity);
		void DeleteVertex(int index);
	}

	public interface IIngeoSemData
	{
		int GetRecCount(string table);
		object GetValue(string table, string field, int index);
		string GetDisplayText(string table, string field, int index);
		void SetValue(string table, string field, object value, int index);
		int AddRec(string table);
		void DeleteRec(string table, int index);
	}

	public interface IIngeoMap
	{
		double VisibleMin { get; }
		double VisibleMax { get; }
	}

	public interface IIngeoVectorMap : IIngeoMap
	{
	}

	public interface IIngeoLayer
	{
		string ID { get; }
		string Name { get; }
		double VisibleMin { get; }
		double VisibleMax { get; }
		IIngeoVectorMap Map { get; }
		IIngeoSemTables SemTables { get; }
		IIngeoStyles Styles { get; }
	}

	public interface IIngeoStyles : IEnumerable
	{
	}

	public interface IIngeoSemTables : IEnumerable
	{
		int Count { get; }
		IIngeoSemTable this[int index] { get; }
	}

	public interface IIngeoSemTable
	{
		string ID { get; }
		string Name { get; }
		string SemDbTableName { get; }
		IIngeoSemFieldInfos FieldInfos { get; }
		IIngeoSemDbTable SemDbTable { get; }
	}

	public interface IIngeoSemFieldInfos
	{
		int Count { get; }
		IIngeoSemFieldInfo this[int index] { get; }
	}

	public interface IIngeoSemFieldInfo
	{
		string FieldName { get; }
		string Caption { get; }
	}

	public interface IIngeoRefBook
	{
		IIngeoSemDbTable SemDbTable { get; }
	}

	public interface IIngeoSemDbTable
	{
		/// <summary>SELECT fields FROM таблица t WHERE condition; параметры "?" - object[] или DBNull.Value.</summary>
		IIngeoDataSet SelectData(string fields, string condition, object parameters);
	}

	public interface IIngeoDataSet
	{
		bool EOF { get; }
		IIngeoDataFields Fields { get; }
		void MoveNext();
		void Close();
	}

	public interface IIngeoDataFields
	{
		int Count { get; }
		IIngeoDataField this[int index] { get; }
	}

	public interface IIngeoDataField
	{
		string Name { get; }
		object Value { get; }
	}

	public interface IIngeoStyle
	{
		string ID { get; }
		string Name { get; }
		TIngeoStyleFlags Flags { get; }
		/// <summary>Не 0, если стиль создает замкнутые контуры.</summary>
		int CreationClosing { get; }
		IIngeoPainters Painters { get; }
		void PaintContour(IIngeoPaintSurface surface, IIngeoContour contour, string text);
	}

	public interface IIngeoPainters : IEnumerable
	{
	}

	public interface IIngeoPainter
	{
		double VisibleMin { get; }
		double VisibleMax { get; }
		TIngeoPainterType PainterType { get; }
	}

	public interface IIngeoStdPainter : IIngeoPainter
	{
		IInPen Pen { get; }
		IInBrush Brush { get; }
		void PaintContour(IIngeoPaintSurface surface, IIngeoContour contour, string text);
	}

	public interface IIngeoSymbolPainter : IIngeoPainter
	{
		TIngeoPicturePaintMethod PaintMethod { get; }
	}

	public interface IInImage
	{
		int Width { get; set; }
		int Height { get; set; }
		int ResolutionX { get; set; }
		int ResolutionY { get; set; }
		IIngeoPaintSurface Surface { get; }
		/// <summary>Формат - по расширению файла (png, jpg, gif, bmp, tif).</summary>
		void SaveToFile(string fileName);
	}

	/// <summary>Поверхность рисования: устройство (пиксели), бумага (метры от центра, Y вверх), карта.</summary>
	public interface IIngeoPaintSurface
	{
		/// <summary>IIngeoMatrixProjectionNavigator.</summary>
		object Navigator { get; }
		IIngeoProjection Projection { get; }
		double PaperX1 { get; }
		double PaperY1 { get; }
		double PaperX2 { get; }
		double PaperY2 { get; }
		void RectDeviceToPaper(int x1, int y1, int x2, int y2, out double px1, out double py1, out double px2, out double py2);
	}

	public interface IIngeoProjection
	{
		void UnprojectBounds(double px1, double py1, double px2, double py2, out double x1, out double y1, out double x2, out double y2);
	}

	/// <summary>Бумага = поворот на XAngle (с зеркалом Y) от (карта - центр) * масштаб (метров бумаги на единицу карты).</summary>
	public interface IIngeoMatrixProjectionNavigator
	{
		bool YMirror { get; set; }
		/// <summary>Угол оси X карты на бумаге, в радианах.</summary>
		double XAngle { get; set; }
		void Navigate(double centerX, double centerY, double zoomScale);
	}
}
