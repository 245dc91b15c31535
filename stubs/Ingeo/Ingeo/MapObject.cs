// Stand-in for the Ingeo GIS COM API (type library Ingeo; Windows only, not to be had here): a map object, that is a list of
// shapes (a style and a contour each) and the records of its layer's semantic tables; read from and written to an
// <object> element of the database file.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;
using NetTopologySuite.Geometries;

namespace Ingeo
{
	internal class MapObject : IIngeoMapObject, IIngeoShapes
	{
		internal readonly IngeoDb Db;
		internal readonly List<Shape> ShapeList = new List<Shape>();
		internal readonly List<KeyValuePair<string, Dictionary<string, object>>> Records = new List<KeyValuePair<string, Dictionary<string, object>>>();

		internal MapObject(IngeoDb db, string id, string layerId)
		{
			Db = db;
			ID = id;
			LayerID = layerId;
		}

		public string ID { get; }
		public string LayerID { get; }

		/// <summary>Объединение контуров фигур, задающих геометрию.</summary>
		internal Geometry Geometry
		{
			get { return Geo.Union(ShapeList.Where(s => s.DefineGeometry).Select(s => Geo.ToGeometry(s.Contour))); }
		}

		public double Square
		{
			get { return Geometry.Area; }
		}

		public double Perimeter
		{
			get { return Geometry.Length; }
		}

		public IIngeoShapes Shapes
		{
			get { return this; }
		}

		public IIngeoSemData SemData
		{
			get { return new SemData(this); }
		}

		int IIngeoShapes.Count
		{
			get { return ShapeList.Count; }
		}

		IIngeoShape IIngeoShapes.this[int index]
		{
			get { return ShapeList[index]; }
		}

		public IIngeoShape Insert(int index, string styleId)
		{
			var shape = new Shape(this) { StyleID = styleId };
			ShapeList.Insert(index == -1 ? ShapeList.Count : index, shape);
			return shape;
		}

		internal static MapObject FromXml(IngeoDb db, XElement element)
		{
			var result = new MapObject(db, (string)element.Attribute("id"), (string)element.Parent.Attribute("id"));
			foreach (var s in element.Elements("shape"))
			{
				var shape = (Shape)result.Insert(-1, (string)s.Attribute("style"));
				foreach (var p in s.Elements("part"))
				{
					var part = shape.Contour.Insert(-1);
					part.Closed = (bool?)p.Attribute("closed") ?? false;
					foreach (var v in p.Elements("p"))
						part.InsertVertex(-1, (double)v.Attribute("x"), (double)v.Attribute("y"), (double?)v.Attribute("c") ?? 0);
				}
			}
			foreach (var r in element.Elements("rec"))
			{
				var table = ((IngeoLayer)db.LayerFromID(result.LayerID)).NeedSemTable((string)r.Attribute("table"));
				var values = table.ReadValues(r);
				var record = new Dictionary<string, object>(StringComparer.InvariantCultureIgnoreCase);
				for (int i = 0; i < values.Length; i++)
					if (values[i] != DBNull.Value)
						record[table.Fields[i].FieldName] = values[i];
				result.Records.Add(new KeyValuePair<string, Dictionary<string, object>>(table.Name, record));
			}
			return result;
		}

		internal XElement ToXml()
		{
			var layer = (IngeoLayer)Db.LayerFromID(LayerID);
			return new XElement("object", new XAttribute("id", ID),
				ShapeList.Select(s => new XElement("shape", new XAttribute("style", s.StyleID ?? ""),
					s.Contour.Parts.Select(p => new XElement("part", new XAttribute("closed", p.Closed),
						p.Vertices.Select(v => new XElement("p", new XAttribute("x", v.X), new XAttribute("y", v.Y),
							v.Convexity == 0 ? null : new XAttribute("c", v.Convexity))))))),
				Records.Select(r => new XElement("rec", new XAttribute("table", r.Key),
					r.Value.Select(f => new XElement("f", new XAttribute("name", f.Key), layer.NeedSemTable(r.Key).NeedField(f.Key).Format(f.Value))))));
		}
	}

	internal class Shape : IIngeoShape
	{
		private readonly MapObject FObject;
		internal readonly IngeoContour Contour = new IngeoContour();

		internal Shape(MapObject obj)
		{
			FObject = obj;
		}

		public string StyleID { get; set; }

		/// <summary>Фигура в стиле "только для выделения" - оформление.</summary>
		public bool DefineGeometry
		{
			get
			{
				var style = FObject.Db.Find("style", StyleID);
				return style == null || (new IngeoStyle(style).Flags & TIngeoStyleFlags.isfOnlyHighlight) == 0;
			}
		}

		IIngeoContour IIngeoShape.Contour
		{
			get { return Contour; }
		}

		public void Delete()
		{
			FObject.ShapeList.Remove(this);
		}
	}
}
