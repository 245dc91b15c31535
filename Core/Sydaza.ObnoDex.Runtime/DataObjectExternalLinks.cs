/*
 * For one object, collects the objects that point to it through association links, one entry per
 * association ref, and GetObjects merges all entries into one array.
 */
using System.Collections.Generic;
using System.Linq;

namespace Sydaza.ObnoDex.Runtime
{
	/// <summary>Внешние ссылки на объект: по ссылкам ассоциаций других объектов.</summary>
	public class DataObjectExternalLinks
	{
		private readonly List<DataObjectExternalLink> FLinks;

		internal DataObjectExternalLinks(DataObject obj, List<DataObjectExternalLink> links)
		{
			Object = obj;
			FLinks = links;
		}

		public DataObject Object { get; }

		public IEnumerable<DataObjectExternalLink> Links
		{
			get { return FLinks; }
		}

		/// <summary>Все ссылающиеся объекты.</summary>
		public DataObject[] GetObjects()
		{
			// Distinct keeps an object only once even when it refers through several refs, in
			// order of first appearance.
			return FLinks.SelectMany(link => link.Objects).Distinct().ToArray();
		}
	}
}
