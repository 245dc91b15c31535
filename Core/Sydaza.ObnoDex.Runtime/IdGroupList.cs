/*
 * Keeps IdGroup entries in insertion order and reads and writes them as group elements with
 * global-id and local-id attributes.
 */
using System.Collections;
using System.Collections.Generic;
using System.Xml;
using Sydaza.Utils;

namespace Sydaza.ObnoDex.Runtime
{
	/// <summary>Список групп идентификаторов; в XML - элементы group[@global-id @local-id].</summary>
	public class IdGroupList : IEnumerable
	{
		private readonly List<IdGroup> FItems = new List<IdGroup>();

		public int Count
		{
			get { return FItems.Count; }
		}

		public IdGroup this[int index]
		{
			get { return FItems[index]; }
		}

		public void Add(IdGroup group)
		{
			FItems.Add(group);
		}

		public void Load(XmlNode node)
		{
			// A null node leaves the list unchanged. Load appends to existing items without
			// clearing them, so loading twice gives duplicates.
			if (node == null)
				return;
			foreach (XmlNode groupNode in node.SelectNodes("group"))
				Add(new IdGroup(XmlUtils.NeedAttr(groupNode, "global-id"), int.Parse(XmlUtils.NeedAttr(groupNode, "local-id"))));
		}

		public void Save(XmlElement element)
		{
			foreach (IdGroup group in FItems)
			{
				XmlElement groupElement = XmlUtils.AppendElement(element, "group");
				groupElement.SetAttribute("global-id", group.GlobalId);
				groupElement.SetAttribute("local-id", group.LocalId.ToString());
			}
		}

		/// <summary>
		/// Non-generic enumeration returns the IdGroup items typed as object.
		/// </summary>
		public IEnumerator GetEnumerator()
		{
			return FItems.GetEnumerator();
		}
	}
}
