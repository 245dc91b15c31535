namespace Sydaza.ObnoDex.Runtime
{
	public class MetadataLookupValueList : MetadataList<MetadataLookupValue>
	{
		/// <summary>Значение перечисления по его значению (строкой) или null.</summary>
		public MetadataLookupValue Find(string value)
		{
			return Items.Find(item => item.Value == value);
		}
	}
}
