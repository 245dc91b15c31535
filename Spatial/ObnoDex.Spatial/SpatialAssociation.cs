using System;
using System.Collections.Generic;
using Sydaza.Utils;
using System.Xml;

namespace ObnoDex.Spatial
{
	/// <summary>
	/// Built from a "layer" child of an association element.
	/// </summary>
	public class SpatialAssociationLayer
	{
		public readonly XmlElement Source;

		private string FId;
		private string FLinkTableName;
		private string FLinkFieldName;
		private string FLinkClassifierFieldName;

		internal SpatialAssociationLayer(XmlElement source)
		{
			Source = source;

			// id, link-table and link-field are read with NeedAttr. classifier-field uses GetAttr,
			// which matches the summary note that it may be left out.
			FId = XmlUtils.NeedAttr(source, "id");
			FLinkTableName = XmlUtils.NeedAttr(source, "link-table");
			FLinkFieldName = XmlUtils.NeedAttr(source, "link-field");
			FLinkClassifierFieldName = XmlUtils.GetAttr(source, "classifier-field");
		}

		#region Публикуемые свойства

		/// <summary>
		/// Id слоя пространственных объектов.
		/// </summary>
		public string Id { get { return FId; } }
		
		/// <summary>
		/// Имя таблицы-ссылки в базе данных ИнГео, обеспечивающей ассоциацию пространства и данных.
		/// </summary>
		public string LinkTableName { get { return FLinkTableName; } }
		
		/// <summary>
		/// Имя колонки таблицы-ссылки, содержащей реквизит-связь.
		/// </summary>
		public string LinkFieldName { get { return FLinkFieldName; } }
		
		/// <summary>
		/// Имя колонки таблицы-ссылки, содержащей классификатор. Если идентификация выполняется на основе только имени пространственного отношения,
		/// данный атрибут не указывается.
		/// </summary>
		public string LinkClassifierFieldName { get { return FLinkClassifierFieldName; } }

		#endregion
	}

	/// <summary>
	/// Built from an "obnodex-class" child of an association element.
	/// </summary>
	public class SpatialAssociationDataClass
	{
		public readonly XmlElement Source;

		private string FClassName;
		private string FLinkPropertyName;

		internal SpatialAssociationDataClass(XmlElement source)
		{
			Source = source;

			FClassName = XmlUtils.NeedAttr(source, "name");
			FLinkPropertyName = XmlUtils.NeedAttr(source, "link-property");
		}

		#region Публикуемые свойства

		/// <summary>
		/// Имя класса реестровых объектов.
		/// </summary>
		public string ClassName { get { return FClassName; } }

		/// <summary>
		/// Имя реквизита класса реестровых объектов, содержащего идентификатор пространственного объекта.
		/// </summary>
		public string LinkPropertyName { get { return FLinkPropertyName; } }

		#endregion
	}

	/// <summary>
	/// Definition of a spatial association read from one XML element. All values are taken in the
	/// constructor, and later edits to Source are not reflected.
	/// </summary>
	public class SpatialAssociation
	{
		public readonly XmlElement Source;

		private string FName;
		private string FCaption;
		private int FSpatialCardinalityMin;
		private int FSpatialCardinalityMax;
		private int FDataCardinalityMin;
		private int FDataCardinalityMax;
		private List<SpatialAssociationLayer> FLayers = new List<SpatialAssociationLayer>();
		private List<SpatialAssociationDataClass> FDataClasses = new List<SpatialAssociationDataClass>();

		internal SpatialAssociation(XmlElement source)
		{
			Source = source;

			FName = XmlUtils.NeedAttr(source, "name");
			FCaption = XmlUtils.NeedAttr(source, "caption");
			// Each cardinality is passed 0 as its value for when the attribute is absent.
			FSpatialCardinalityMin = XmlUtils.GetIntAttr(source, "spatial-cardinality-min", 0);
			FSpatialCardinalityMax = XmlUtils.GetIntAttr(source, "spatial-cardinality-max", 0);
			FDataCardinalityMin = XmlUtils.GetIntAttr(source, "obnodex-cardinality-min", 0);
			FDataCardinalityMax = XmlUtils.GetIntAttr(source, "obnodex-cardinality-max", 0);

			// Only direct "layer" and "obnodex-class" children are read, in document order. Zero
			// of either is accepted here.
			foreach (XmlElement pLayer in source.SelectNodes("layer"))
			{
				FLayers.Add(new SpatialAssociationLayer(pLayer));
			}

			foreach (XmlElement pDataClass in source.SelectNodes("obnodex-class"))
			{
				FDataClasses.Add(new SpatialAssociationDataClass(pDataClass));
			}
		}

		#region Публикуемые свойства

		/// <summary>
		/// Имя пространственного отношения.
		/// </summary>
		public string Name { get { return FName; } }
		
		/// <summary>
		/// Наименование пространственного отношения.
		/// </summary>
		public string Caption { get { return FCaption; } }
		
		/// <summary>
		/// Минимальное количество пространственных объектов, связанных с одним реестровым.
		/// </summary>
		public int SpatialCardinalityMin { get { return FSpatialCardinalityMin; } }
		
		/// <summary>
		/// Максимальное количество пространственных объектов, связанных с одним реестровым.
		/// </summary>
		public int SpatialCardinalityMax { get { return FSpatialCardinalityMax; } }
		
		/// <summary>
		/// Минимальное количество реестровых объектов, связанных с одним пространственным.
		/// </summary>
		public int DataCardinalityMin { get { return FDataCardinalityMin; } }
		
		/// <summary>
		/// Максимальное количество реестровых объектов, связанных с одним пространственным.
		/// </summary>
		public int DataCardinalityMax { get { return FDataCardinalityMax; } }
		
		/// <summary>
		/// Перечень определений слоев пространственных объектов, участвующих в отношении.
		/// </summary>
		public List<SpatialAssociationLayer> Layers { get { return FLayers; } }
		
		/// <summary>
		/// Перечень определений классов реестровых объектов, участвующих в отношении.
		/// </summary>
		public List<SpatialAssociationDataClass> DataClasses { get { return FDataClasses; } }

		#endregion

		/// <summary>
		/// Unlike the sem-table lookups, the class name comparison is exact and case-sensitive.
		/// Throws when no class matches instead of returning null.
		/// </summary>
		internal SpatialAssociationDataClass NeedDataClass(string className)
		{
			foreach (SpatialAssociationDataClass c in DataClasses)
				if (c.ClassName == className)
					return c;

			throw new Exception(String.Format("Пространственное отношение \"{0}\" не включает класс реестровых объектов \"{1}\".", Name, className));
		}

		/// <summary>
		/// Both ids are reduced to the short form before comparing, so a layer matches whether the
		/// caller passes its global or local id. GetLocalId runs on every pass and throws on an
		/// unparseable id.
		/// </summary>
		internal SpatialAssociationLayer NeedLayer(SpatialSession session, string layerId)
		{
			foreach (SpatialAssociationLayer l in Layers)
				if (session.GetLocalId(layerId) == session.GetLocalId(l.Id))
					return l;

			throw new Exception(String.Format("Пространственное отношение \"{0}\" не включает слой пространственных объектов \"{1}\".", Name, layerId));
		}
	}
}
