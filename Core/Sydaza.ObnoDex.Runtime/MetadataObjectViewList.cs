/*
 * Finds an object view by name, ignoring case, or returns null.
 */
using System;

namespace Sydaza.ObnoDex.Runtime
{
	public class MetadataObjectViewList : MetadataList<MetadataObjectView>
	{
		public MetadataObjectView Find(string name)
		{
			return Items.Find(item => string.Equals(item.Name, name, StringComparison.OrdinalIgnoreCase));
		}
	}
}
