/*
 * Reads the Meta folder into one in-memory settings document and exposes parsed parts of it. The
 * config root is imported whole. The element children of contexts.xml and users.xml are copied
 * directly under settings, which is where ApplicationUserList looks for user elements. A missing
 * file is treated as an empty root, so an application with few Meta files still loads.
 */
using System.IO;
using System.Xml;
using Sydaza.Utils;

namespace Sydaza.ObnoDex.Runtime
{
	/// <summary>
	/// Настройки приложения из папки RootFolder. SourceNode - элемент settings, в котором собраны:
	/// config (Meta/_config.xml), context-ы (Meta/contexts.xml, корень contexts) и user-ы
	/// (Meta/users.xml, корень users; те же файлы правит администрирование MiddleTier).
	/// </summary>
	public class ApplicationSettings
	{
		internal ApplicationSettings(string id, string rootFolder, XmlDocument dbInfo)
		{
			RootFolder = rootFolder;
			XmlDocument document = XmlUtils.CreateDocument("settings");
			XmlElement root = document.DocumentElement;
			string metaFolder = Path.Combine(rootFolder, "Meta");
			XmlNode config = root.AppendChild(document.ImportNode(LoadRoot(Path.Combine(metaFolder, "_config.xml"), "config"), true));
			// Comments and whitespace nodes are skipped; only elements are copied.
			foreach (string fileName in new[] { "contexts.xml", "users.xml" })
				foreach (XmlNode node in LoadRoot(Path.Combine(metaFolder, fileName), "x").ChildNodes)
					if (node is XmlElement)
						root.AppendChild(document.ImportNode(node, true));
			SourceNode = root;
			Config = new ApplicationConfig(config);
			// Name and Url fall back to the application id when config has no name or app-path.
			Name = XmlUtils.GetChildText(config, "name", id);
			Url = XmlUtils.GetChildText(config, "app-path", id);
			DbConfig = new ApplicationDbConfig(dbInfo.DocumentElement);
			Users = new ApplicationUserList(root);
			Attachments = new ApplicationAttachments(rootFolder);
		}

		private static XmlElement LoadRoot(string fileName, string rootName)
		{
			// The root name matters only for a missing file. contexts.xml and users.xml are read
			// just for their children, so any name serves there.
			return (File.Exists(fileName) ? XmlUtils.LoadDocument(fileName) : XmlUtils.CreateDocument(rootName)).DocumentElement;
		}

		public string RootFolder { get; }
		public string Name { get; }
		/// <summary>Виртуальный путь веб-приложения (config/app-path).</summary>
		public string Url { get; }
		public XmlNode SourceNode { get; }
		public ApplicationConfig Config { get; }
		public ApplicationDbConfig DbConfig { get; }
		public ApplicationUserList Users { get; }
		public ApplicationAttachments Attachments { get; }
	}
}
