/*
 * Finds properties by name, ignoring case; Need throws ArgumentException instead of returning
 * null.
 */
using System;

namespace Sydaza.ObnoDex.Runtime
{
	public class MetadataPropertyList : MetadataList<MetadataProperty>
	{
		public MetadataProperty Find(string name)
		{
			return Items.Find(item => string.Equals(item.Name, name, StringComparison.OrdinalIgnoreCase));
		}

		public MetadataProperty Need(string name)
		{
			return Required(Find(name), "Не найдено свойство \"{0}\".", name);
		}
	}
}
