using System;

namespace Sydaza.ObnoDex.Runtime
{
	public class MetadataPropertyList : MetadataList<MetadataProperty>
	{
		public MetadataProperty Find(string name)
		{
			return FindItem(item => string.Equals(item.Name, name, StringComparison.OrdinalIgnoreCase));
		}

		public MetadataProperty Need(string name)
		{
			return Need(Find(name), "свойство", name);
		}
	}
}
