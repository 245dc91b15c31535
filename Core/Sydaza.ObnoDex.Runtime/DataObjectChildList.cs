/*
 * Lazily loads and caches the aggregated children of one parent for one child reference. Load runs
 * the database query at most once and merges the results into objects already added by AddNew.
 * Items filters out objects deleted in the session. SetCompleted can replace the query with the
 * session's cached objects, or force a reload. Sort reorders the same backing list in place.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace Sydaza.ObnoDex.Runtime
{
	/// <summary>
	/// Агрегаты объекта одного класса: объекты дочернего класса, чья ссылка на родителя указывает на объект.
	/// Читаются из базы при первом обращении; удалённые в сессии не показываются.
	/// </summary>
	public class DataObjectChildList : IDataObjectList
	{
		private readonly DataObject FParent;
		private readonly MetadataChildRef FChildRef;
		private readonly List<DataObject> FItems = new List<DataObject>();
		/// <summary>
		/// Once true, Load skips the database query; SetCompleted(false) is the only way shown to
		/// reset it.
		/// </summary>
		private bool FLoaded;

		internal DataObjectChildList(DataObject parent, MetadataChildRef childRef)
		{
			FParent = parent;
			FChildRef = childRef;
			// A null or new parent can have no stored children, so no query is needed.
			FLoaded = parent.IsNull || parent.IsNew;
		}

		public MetadataChildRef ChildRef
		{
			get { return FChildRef; }
		}

		public int Count
		{
			get { return Items.Count; }
		}

		public DataObject this[int index]
		{
			get { return Items[index]; }
		}

		/// <summary>Первый объект или пустой объект дочернего класса.</summary>
		public DataObject First
		{
			// Returns the child class's null object instead of null when the list has no items
			// other than deleted ones.
			get { return Count > 0 ? this[0] : FParent.Session[FChildRef.ChildClass].NullObject; }
		}

		/// <summary>Новый агрегат: ссылка на родителя (и селектор) задаётся сразу.</summary>
		public DataObject AddNew()
		{
			// Loads first, so the database children are merged before the new object is appended.
			Load();
			DataObject child = FParent.Session[FChildRef.ChildClass].AddNew();
			child.SetLink(ParentProperty, FParent);
			if (FChildRef.AggregationRef.Association.Selector != null)
				child.SetValue(FChildRef.AggregationRef.Association.Selector, FChildRef.AggregationRef.SelectorValue);
			FItems.Add(child);
			return child;
		}

		/// <summary>
		/// true: список составляется из объектов, уже загруженных в сессию (без запроса к базе);
		/// false: при следующем обращении список читается заново.
		/// </summary>
		public void SetCompleted(bool completed)
		{
			FItems.Clear();
			FLoaded = completed;
			MetadataAssociation association = FChildRef.AggregationRef.Association;
			// An object is kept if its parent link equals this parent's id. When the association
			// has a selector, that object's selector value must also resolve to this same
			// aggregation reference.
			if (completed)
				foreach (DataObject obj in FParent.Session[FChildRef.ChildClass].CachedObjects)
					if (FParent.Id.Equals(obj.GetValue(ParentProperty)) && (association.Selector == null || association.Refs.FindBySelectorValue(obj.GetValue(association.Selector)) == FChildRef.AggregationRef))
						FItems.Add(obj);
		}

		/// <summary>Упорядочивает по списку "Свойство [desc], ..." (id - по идентификатору).</summary>
		public void Sort(string orderBy)
		{
			Load();
			IOrderedEnumerable<DataObject> sorted = null;
			foreach (string part in orderBy.Split(','))
			{
				// Each comma-separated part must hold a name, optionally followed by "desc"; for
				// example "[Name] desc, id" sorts by Name descending, then by id ascending.
				string[] words = part.Trim().Replace("[", "").Replace("]", "").Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
				bool descending = words.Length > 1 && words[1].Equals("desc", StringComparison.OrdinalIgnoreCase);
				Func<DataObject, object> key;
				if (words[0].Equals("id", StringComparison.OrdinalIgnoreCase))
					key = obj => obj.Id.ToString();
				else
				{
					MetadataProperty property = FChildRef.ChildClass.Properties.Need(words[0]);
					// DataId values are compared as strings. Other values use
					// Comparer<object>.Default, so one property's values must be mutually
					// comparable.
					key = obj => obj.GetValue(property) is DataId ? obj.GetValue(property).ToString() : obj.GetValue(property);
				}
				sorted = sorted == null
					? (descending ? FItems.OrderByDescending(key, Comparer<object>.Default) : FItems.OrderBy(key, Comparer<object>.Default))
					: (descending ? sorted.ThenByDescending(key, Comparer<object>.Default) : sorted.ThenBy(key, Comparer<object>.Default));
			}
			// Sorting includes deleted objects too, since it works on FItems and not on Items.
			List<DataObject> result = sorted.ToList();
			FItems.Clear();
			FItems.AddRange(result);
		}

		public IEnumerator GetEnumerator()
		{
			return Items.GetEnumerator();
		}

		IEnumerator<DataObject> IEnumerable<DataObject>.GetEnumerator()
		{
			return Items.GetEnumerator();
		}

		private MetadataProperty ParentProperty
		{
			get { return FChildRef.AggregationRef.Association.Property; }
		}

		private List<DataObject> Items
		{
			get
			{
				Load();
				// Builds a new filtered list on every access, so Count and the indexer each
				// re-filter.
				return FItems.Where(obj => !obj.IsDeleted).ToList();
			}
		}

		private void Load()
		{
			if (FLoaded)
				return;
			FLoaded = true;
			MetadataAssociation association = FChildRef.AggregationRef.Association;
			// For a selector association, the condition becomes "[ParentField] = ? AND
			// [SelectorField] = ?" with the parent id and the reference's selector value.
			string condition = string.Format("[{0}] = ?", association.Property.DataField);
			object[] parameters = { FParent.Id };
			if (association.Selector != null)
			{
				condition += string.Format(" AND [{0}] = ?", association.Selector.DataField);
				parameters = new object[] { FParent.Id, FChildRef.AggregationRef.SelectorValue };
			}
			// The Contains check keeps children already added through AddNew or SetCompleted from
			// appearing twice.
			foreach (DataObject child in FParent.Session[FChildRef.ChildClass].Query(null, condition, parameters))
				if (!FItems.Contains(child))
					FItems.Add(child);
		}
	}
}
