using System.IO;
using System.Linq;
using System.Xml;
using Sydaza.Utils;

namespace Sydaza.ObnoDex.Runtime
{
	/// <summary>Собирает документ метаданных приложения.</summary>
	internal static class MetadataLoader
	{
		/// <summary>
		/// Meta/meta-app.xml (корень meta): элементы meta-data[@src] заменяются содержимым корня файла Meta/src;
		/// class с именем уже описанного класса дополняет его (атрибуты и дочерние элементы, так 015 добавляет
		/// классам history-class);
		/// в классы вливаются именованные элементы из _developer.xml (шаблоны, сохранённые разработчиком);
		/// в корень копируются элементы _db_info.xml.
		/// </summary>
		public static XmlElement Load(string rootFolder, XmlDocument dbInfo)
		{
			string metaFolder = Path.Combine(rootFolder, "Meta");
			XmlDocument document = XmlUtils.LoadDocument(Path.Combine(metaFolder, "meta-app.xml"));
			XmlElement root = document.DocumentElement;
			// Nodes are listed up front because the loop inserts and removes children of root.
			foreach (XmlElement include in root.SelectNodes("meta-data[@src]").Cast<XmlElement>().ToList())
			{
				foreach (XmlNode node in LoadInclude(Path.Combine(metaFolder, include.GetAttribute("src"))).DocumentElement.ChildNodes)
					root.InsertBefore(document.ImportNode(node, true), include);
				root.RemoveChild(include);
			}
			// FindNamed returns the first class with that name. Later classes with the same name
			// merge into it: their attributes overwrite, and their children are appended.
			foreach (XmlElement completion in root.SelectNodes("class[@name]").Cast<XmlElement>().ToList())
			{
				XmlElement cls = FindNamed(root, "class", completion.GetAttribute("name"));
				if (cls == completion)
					continue;
				foreach (XmlAttribute attribute in completion.Attributes)
					cls.SetAttribute(attribute.Name, attribute.Value);
				while (completion.HasChildNodes)
					cls.AppendChild(completion.FirstChild);
				root.RemoveChild(completion);
			}
			string developerFile = Path.Combine(rootFolder, "_developer.xml");
			if (File.Exists(developerFile))
				foreach (XmlElement developerClass in XmlUtils.LoadDocument(developerFile).DocumentElement.SelectNodes("class[@name]"))
				{
					XmlElement cls = FindNamed(root, "class", developerClass.GetAttribute("name"));
					if (cls == null)
						continue;
					foreach (XmlElement element in developerClass.SelectNodes("*[@name]"))
					{
						XmlNode imported = document.ImportNode(element, true);
						// An element with the same element name and name attribute is replaced.
						// Otherwise the element is appended.
						XmlElement old = FindNamed(cls, element.Name, element.GetAttribute("name"));
						if (old == null)
							cls.AppendChild(imported);
						else
							cls.ReplaceChild(imported, old);
					}
				}
			// Only elements are copied from dbInfo, appended after everything else.
			foreach (XmlNode node in dbInfo.DocumentElement.ChildNodes)
				if (node is XmlElement)
					root.AppendChild(document.ImportNode(node, true));
			return root;
		}

		/// <summary>Файл по его объявлению кодировки (015 пишет auto-history-metadata.xml в windows-1251).</summary>
		private static XmlDocument LoadInclude(string fileName)
		{
			XmlDocument result = new XmlDocument();
			result.Load(fileName);
			return result;
		}

		/// <summary>
		/// Only direct children are searched. Returns the first match, or null.
		/// </summary>
		private static XmlElement FindNamed(XmlNode parent, string elementName, string name)
		{
			foreach (XmlElement element in parent.SelectNodes(elementName))
				if (element.GetAttribute("name") == name)
					return element;
			return null;
		}
	}
}
