namespace Sydaza.ObnoDex.Runtime
{
	/// <summary>Объекты, ссылающиеся на объект через одну ссылку ассоциации.</summary>
	public class DataObjectExternalLink
	{
		internal DataObjectExternalLink(MetadataAssociationRef reference, DataObject[] objects)
		{
			Ref = reference;
			Objects = objects;
		}

		public MetadataAssociationRef Ref { get; }

		public DataObject[] Objects { get; }
	}
}
