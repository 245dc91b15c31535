// Stand-in for the Ingeo GIS COM API (type library Ingeo; Windows only, not to be had here):
// maps and layers of the database file, with their styles and semantic tables.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;

namespace Ingeo
{
	/// <summary>An element of the database file, with its id and name.</summary>
	internal abstract class DbElement
	{
		protected readonly XElement FElement;

		protected DbElement(XElement element)
		{
			FElement = element;
		}

		public string ID
		{
			get { return (string)FElement.Attribute("id"); }
		}

		public string Name
		{
			get { return (string)FElement.Attribute("name"); }
		}
	}

	internal class IngeoMap : DbElement, IIngeoVectorMap
	{
		internal IngeoMap(XElement element) : base(element)
		{
		}

		public double VisibleMin
		{
			get { return (double?)FElement?.Attribute("visible-min") ?? 0; }
		}

		public double VisibleMax
		{
			get { return (double?)FElement?.Attribute("visible-max") ?? 0; }
		}
	}

	internal class IngeoLayer : IngeoMap, IIngeoLayer
	{
		private readonly IngeoDb FDb;

		internal IngeoLayer(IngeoDb db, XElement element) : base(element)
		{
			FDb = db;
		}

		public IIngeoVectorMap Map
		{
			get { return new IngeoMap(FElement.Ancestors("map").FirstOrDefault()); }
		}

		public IIngeoSemTables SemTables
		{
			get { return new SemTableList(FElement.Elements("sem-table").Select(e => new SemTable(FDb, e))); }
		}

		internal SemTable NeedSemTable(string name)
		{
			var table = FElement.Elements("sem-table").FirstOrDefault(e => string.Equals((string)e.Attribute("name"), name, StringComparison.InvariantCultureIgnoreCase));
			if (table == null)
				throw new Exception(string.Format("Не найдена семантическая таблица \"{0}\" для слоя \"{1}\".", name, Name));
			return new SemTable(FDb, table);
		}

		public IIngeoStyles Styles
		{
			get { return new ItemList(FElement.Elements("style").Select(e => new IngeoStyle(e))); }
		}
	}

	internal class ItemList : List<object>, IIngeoStyles, IIngeoPainters
	{
		internal ItemList(IEnumerable<object> items) : base(items)
		{
		}
	}

	internal class SemTableList : List<SemTable>, IIngeoSemTables
	{
		internal SemTableList(IEnumerable<SemTable> items) : base(items)
		{
		}

		IIngeoSemTable IIngeoSemTables.this[int index]
		{
			get { return this[index]; }
		}
	}
}
