/*
 * Backs a collection of administration items with one XML file. MetaXml loads that file the first
 * time it is read, or starts a document with only the root element if the file does not exist.
 * AdministrationList wraps the root's child elements in typed items on first access and creates
 * new ones through CreateItem. Each item's PropertyChanged sets Modified. Edits stay in memory
 * until Commit saves the file, and Commit writes only when Modified is set.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml;

namespace ObnoDex.MiddleTier.Administration
{
	internal class MetaXml
	{
		public readonly string FileName;
		private readonly string FRootElementName;
		private XmlDocument FDocument;
		public bool Modified { get; set; }

		public MetaXml(string fileName, string rootElementName)
		{
			FileName = fileName;
			FRootElementName = rootElementName;
		}

		public XmlElement Root
		{
			get
			{
				if (FDocument == null)
				{
					FDocument = new XmlDocument();
					if (File.Exists(FileName)) FDocument.Load(FileName);
					else
						FDocument.AppendChild(FDocument.CreateElement(FRootElementName));
				}
				return FDocument.DocumentElement;
			}
		}

		public void Commit()
		{
			// Commit writes nothing unless an edit or a new item was recorded.
			if (!Modified) return;
			FDocument.Save(FileName);
			Modified = false;
		}
	}

	internal class AdministrationList<ItemType> : MetaXml, IAdministrationList where ItemType : AdministrationItem, new()
	{
		private readonly AdministrationSession _session;
		private readonly string FItemElementName;
		private List<ItemType> FItems;

		/// <summary>
		/// The root element name is the item name plus "s", so the item element "user" gives the
		/// root "users".
		/// </summary>
		public AdministrationList(AdministrationSession session, string fileName, string itemElementName) : base(fileName, itemElementName + "s")
		{
			_session = session;
			FItemElementName = itemElementName;
		}

		public bool HasItems
		{
			get { return EnsureItems().Count > 0; }
		}

		public IEnumerable<ItemType> Items
		{
			get { return EnsureItems(); }
		}

		public AdministrationItem this[int id]
		{
			// The index is the item's position in the list, not a stored id value.
			get { return EnsureItems()[id]; }
		}

		public int Count
		{
			get { return EnsureItems().Count; }
		}

		public ItemType Find(string propertyName, string propertyValue)
		{
			foreach (ItemType item in EnsureItems())
				if (string.Equals(item.GetProperty(propertyName), propertyValue, StringComparison.InvariantCultureIgnoreCase)) return item;
			return null;
		}

		public ItemType CreateItem()
		{
			var item = new ItemType();
			// The wrapper joins the cached list before its element is appended. EnsureItems has
			// already read the file's elements, so the new element is not picked up a second time.
			EnsureItems().Add(item);
			XmlElement data = Root.OwnerDocument.CreateElement(FItemElementName);
			Root.AppendChild(data);
			item.Initialize(_session, data);
			// Subscribing here makes later edits to the new item mark the file modified, just as
			// loaded items do.
			item.PropertyChanged += ItemOnPropertyChanged;
			Modified = true;
			return item;
		}

		private List<ItemType> EnsureItems()
		{
			if (FItems == null)
			{
				FItems = new List<ItemType>();
				foreach (XmlElement item in Root.SelectNodes(FItemElementName))
				{
					var instance = new ItemType();
					instance.Initialize(_session, item);
					instance.PropertyChanged += ItemOnPropertyChanged;
					FItems.Add(instance);
				}
			}
			return FItems;
		}

		private void ItemOnPropertyChanged(AdministrationItem sender, AdministrationItemPropertyChangedEventHandlerArgs args)
		{
			Modified = true;
		}

		bool IAdministrationList.HasItems
		{
			get { return HasItems; }
		}

		IEnumerable<AdministrationItem> IAdministrationList.Items
		{
			// The interface gets a snapshot array, so callers cannot add to the internal list
			// through it.
			get { return EnsureItems().ToArray(); }
		}

		AdministrationItem IAdministrationList.Find(string propertyName, string propertyValue)
		{
			return Find(propertyName, propertyValue);
		}

		AdministrationItem IAdministrationList.CreateItem()
		{
			return CreateItem();
		}
	}
}
