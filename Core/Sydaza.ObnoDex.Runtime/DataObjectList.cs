/*
 * Holds query results in an ArrayList and hands the items out as DataObject by casting.
 */
using System.Collections;
using System.Collections.Generic;

namespace Sydaza.ObnoDex.Runtime
{
	/// <summary>
	/// Список объектов данных (результат запроса).
	/// </summary>
	public class DataObjectList : ArrayList, IDataObjectList
	{
		public new DataObject this[int index]
		{
			get { return (DataObject)base[index]; }
		}

		IEnumerator<DataObject> IEnumerable<DataObject>.GetEnumerator()
		{
			// Each stored item is cast on the way out, so a non-DataObject item added through
			// ArrayList methods throws InvalidCastException here.
			foreach (object item in (ArrayList)this)
				yield return (DataObject)item;
		}
	}
}
