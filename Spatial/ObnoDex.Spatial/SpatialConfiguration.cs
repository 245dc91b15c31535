/*
 * Reads the spatial-integration settings from an XML file into an object model: database
 * connection definitions, associations between registry classes and spatial layers, and ordered
 * layer groups. SpatialConfiguration.Get finds the file under the application's root folder, loads
 * it and passes the root element to the constructors. Each constructor reads its own attributes
 * and child elements. Every parsed object keeps its source element in Source, while objects built
 * through the public constructors have none.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Sydaza.Utils;
using System.Xml;
using Sydaza.ObnoDex.Runtime;

namespace ObnoDex.Spatial
{
	/// <summary>
	/// Holds the connection parameters of one spatial database, taken from the attributes of a
	/// SpatialDb element; logon name and password default to empty strings.
	/// </summary>
	public class SpatialDatabase
	{
		public readonly XmlElement Source = null;

		private string FId = null;
		private string FServer = null;
		private string FLogonName = null;
		private string FLogonPassword = null;
		private string FCaption = null;

		internal SpatialDatabase(XmlElement source)
		{
			Source = source;

			FId = XmlUtils.NeedAttr(source, "ID");
			FServer = XmlUtils.NeedAttr(source, "SpatialServer");
			FLogonName = XmlUtils.GetAttr(source, "SpatialLogonName", "");
			FLogonPassword = XmlUtils.GetAttr(source, "SpatialLogonPassword", "");
			FCaption = XmlUtils.NeedAttr(source, "SpatialDbCaption");
		}

		/// <summary>
		/// Two null references are equal, and one null with one non-null is not. Otherwise server,
		/// database ID and logon name are compared without regard to case, and password and caption
		/// are ignored. The component pool uses this comparison to decide when to share a
		/// connection.
		/// </summary>
		public static bool Equals(SpatialDatabase a, SpatialDatabase b)
		{
			if (a != null && b != null)
			{
				return
					String.Equals(a.Server, b.Server, StringComparison.InvariantCultureIgnoreCase) &&
					String.Equals(a.Id, b.Id, StringComparison.InvariantCultureIgnoreCase) &&
					String.Equals(a.LogonName, b.LogonName, StringComparison.InvariantCultureIgnoreCase);
			}
			else if (a == null && b == null)
				return true;
			else
				return false;
		}

		#region Публикуемые свойства

		public string Id { get { return FId; } }
		public string Server { get { return FServer; } }
		public string LogonName { get { return FLogonName; } }
		public string LogonPassword { get { return FLogonPassword; } }
		public string Caption { get { return FCaption; } }

		#endregion
	}

	public class SpatialLayerGroupItem
	{
		public readonly XmlElement Source;
		
		private string FId;
		private SpatialLayerGroupItemType FItemType;

		/// <summary>
		/// Builds an item in code, so Source stays null.
		/// </summary>
		public SpatialLayerGroupItem(SpatialLayerGroupItemType itemType, string itemId)
		{
			FItemType = itemType;
			FId = itemId;
		}

		internal SpatialLayerGroupItem(XmlElement source)
		{
			Source = source;
			FId = XmlUtils.NeedAttr(source, "id");

			// The element name selects the type, and any name other than layer or raster-map
			// becomes Unknown.
			switch(source.Name) {
				case "layer":
					FItemType = SpatialLayerGroupItemType.Layer;
					break;

				case "raster-map":
					FItemType = SpatialLayerGroupItemType.RasterMap;
					break;

				default:
					FItemType = SpatialLayerGroupItemType.Unknown;
					break;	
			}
		}

		#region Публикуемые свойства

		/// <summary>
		/// Тип элемента (слой или растр).
		/// </summary>
		public SpatialLayerGroupItemType ItemType { get { return FItemType; } }
		
		/// <summary>
		/// Id.
		/// </summary>
		public string Id { get { return FId; } }
		
		#endregion	
	}

	public class SpatialLayerGroup
	{
		public readonly XmlElement Source;
		
		private string FName = null;
		private List<SpatialLayerGroupItem> FItems = new List<SpatialLayerGroupItem>();

		/// <summary>
		/// Builds a group in code: Name stays null and the items keep the order of the arguments.
		/// </summary>
		public SpatialLayerGroup(params SpatialLayerGroupItem[] items)
		{
			for (int i = 0; i < items.Length; i++)
			{
				FItems.Add(items[i]);
			}
		}

		internal SpatialLayerGroup(XmlElement source)
		{
			Source = source;

			FName = XmlUtils.NeedAttr(source, "name");
			// Only direct children named layer or raster-map become items, in document order; all
			// other children are skipped.
			foreach (XmlElement layerOrMap in source.SelectNodes("*"))
			{
				if (layerOrMap.Name == "layer" || layerOrMap.Name == "raster-map")
				{
					FItems.Add(new SpatialLayerGroupItem(layerOrMap));
				}
			}
		}

		#region Публикуемые свойства

		/// <summary>
		/// Имя группы слоев.
		/// </summary>
		public string Name { get { return FName; } }
		
		/// <summary>
		/// Перечень элементов (слоев или растров), включаемых в группу.
		/// </summary>
		public List<SpatialLayerGroupItem> Items { get { return FItems; } }

		#endregion
	}

	public class SpatialConfiguration
	{
		public readonly XmlElement Source = null;

		private List<SpatialDatabase> FDatabases = new List<SpatialDatabase>();
		private List<SpatialAssociation> FAssociations = new List<SpatialAssociation>();
		private List<SpatialLayerGroup> FLayerGroups = new List<SpatialLayerGroup>();

		/// <summary>
		/// Only direct children of the root are read, and each section keeps its document order.
		/// </summary>
		internal SpatialConfiguration(XmlElement source)
		{
			Source = source;

			foreach (XmlElement e in source.SelectNodes("SpatialDb"))
				FDatabases.Add(new SpatialDatabase(e));

			foreach (XmlElement e in source.SelectNodes("association"))
				FAssociations.Add(new SpatialAssociation(e));

			foreach (XmlElement e in source.SelectNodes("layer-group"))
				FLayerGroups.Add(new SpatialLayerGroup(e));
		}

		#region Публикуемые свойства

		/// <summary>
		/// Набор определений баз пространственных объектов.
		/// </summary>
		public List<SpatialDatabase> Databases { get { return FDatabases; } }

		/// <summary>
		/// Набор определенний ассоциаций реестровых объектов и пространственных объектов.
		/// </summary>
		public List<SpatialAssociation> Associations { get { return FAssociations; } }

		/// <summary>
		/// Набор групп слоев. Определяют подключаемые слои и порядок их отображения для навигатора ГИС ИнГео.
		/// </summary>
		public List<SpatialLayerGroup> LayerGroups { get { return FLayerGroups; } }

		#endregion

		#region Статика

		/// <summary>
		/// Builds the path RootFolder/Web/spatial-config.xml and throws if the file is missing. The
		/// file is parsed anew on every call, because nothing is cached here.
		/// </summary>
		internal static SpatialConfiguration Get(DataSession dataSession)
		{
			string configFileName = Path.Combine(dataSession.Application.Settings.RootFolder, "Web", "spatial-config.xml");
			if (!File.Exists(configFileName))
				throw new Exception(String.Format(@"Не найден файл настроек интеграции с ГИС ""{0}"" для приложения ""{1}"".", configFileName, dataSession.Application.Id));

			XmlDocument xdoc = new XmlDocument();
			xdoc.Load(configFileName);

			return new SpatialConfiguration(xdoc.DocumentElement);
		}

		#endregion
	}
}
