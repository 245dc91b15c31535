/*
 * Looks up metadata classes by Name or by IdentName, both ignoring case and taking the first
 * match. Need throws ArgumentException where Find would return null.
 */
using System;

namespace Sydaza.ObnoDex.Runtime
{
	public class MetadataClassList : MetadataList<MetadataClass>
	{
		public MetadataClass Find(string name)
		{
			return Items.Find(item => string.Equals(item.Name, name, StringComparison.OrdinalIgnoreCase));
		}

		public MetadataClass Need(string name)
		{
			return Required(Find(name), "Не найден класс \"{0}\".", name);
		}

		public MetadataClass FindByIdentName(string identName)
		{
			return Items.Find(item => string.Equals(item.IdentName, identName, StringComparison.OrdinalIgnoreCase));
		}
	}
}
