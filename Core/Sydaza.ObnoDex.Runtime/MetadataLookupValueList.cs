namespace Sydaza.ObnoDex.Runtime
{
	public class MetadataLookupValueList : MetadataList<MetadataLookupValue>
	{
		/// <summary>Значение перечисления по его значению (строкой) или null.</summary>
		public MetadataLookupValue Find(string value)
		{
			return FindItem(item => item.Value == value);
		}
	}
}
