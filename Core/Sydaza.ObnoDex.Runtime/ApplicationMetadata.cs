using System.Xml;

namespace Sydaza.ObnoDex.Runtime
{
	/// <summary>
	/// Метаданные приложения: корень meta файла Meta/meta-app.xml с подключёнными meta-data[@src],
	/// слитым _developer.xml и элементами _db_info.xml.
	/// </summary>
	public class ApplicationMetadata
	{
		internal ApplicationMetadata(XmlElement root)
		{
			SourceNode = root;
			foreach (XmlElement node in root.SelectNodes("class"))
				Classes.Items.Add(new MetadataClass(this, node));
			foreach (MetadataClass cls in Classes)
				cls.ResolveAssociations();
			foreach (MetadataClass cls in Classes)
				cls.ResolveObjectViews();
			foreach (MetadataClass cls in Classes)
				cls.ResolveVirtualProperties();
		}

		public XmlElement SourceNode { get; }
		public readonly MetadataClassList Classes = new MetadataClassList();
	}
}
