namespace Sydaza.ObnoDex.Runtime
{
	/// <summary>
	/// Свойство-ссылка; пустая ссылка дает пустой объект, а не null.
	/// </summary>
	public class LinkProperty : DataProperty
	{
		internal LinkProperty(DataObject obj, MetadataProperty metadata)
			: base(obj, metadata)
		{
		}

		public DataObject Value
		{
			get { return FObject.GetLink(Metadata); }
			set { FObject.SetLink(Metadata, value); }
		}
	}
}
