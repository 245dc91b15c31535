// Stand-in for the Ingeo GIS COM API (type library Ingeo; Windows only, not to be had here): the semantic records of a map
// object, by table name (the semantic table's Name) and field name; a missing value is DBNull.Value.
using System;
using System.Collections.Generic;
using System.Linq;

namespace Ingeo
{
	internal class SemData : IIngeoSemData
	{
		private readonly MapObject FObject;

		internal SemData(MapObject obj)
		{
			FObject = obj;
		}

		private SemTable NeedTable(string table)
		{
			return ((IngeoLayer)FObject.Db.LayerFromID(FObject.LayerID)).NeedSemTable(table);
		}

		private List<Dictionary<string, object>> Records(string table)
		{
			return FObject.Records.Where(r => string.Equals(r.Key, table, StringComparison.InvariantCultureIgnoreCase)).Select(r => r.Value).ToList();
		}

		public int GetRecCount(string table)
		{
			NeedTable(table);
			return Records(table).Count;
		}

		public object GetValue(string table, string field, int index)
		{
			var name = NeedTable(table).NeedField(field).FieldName;
			var records = Records(table);
			object value;
			return index < records.Count && records[index].TryGetValue(name, out value) ? value : DBNull.Value;
		}

		public string GetDisplayText(string table, string field, int index)
		{
			return NeedTable(table).NeedField(field).DisplayText(GetValue(table, field, index));
		}

		/// <summary>Запись с индексом, равным числу записей, добавляется.</summary>
		public void SetValue(string table, string field, object value, int index)
		{
			var semField = NeedTable(table).NeedField(field);
			if (index == GetRecCount(table))
				AddRec(table);
			var record = Records(table)[index];
			value = semField.Convert(value);
			if (value == DBNull.Value)
				record.Remove(semField.FieldName);
			else
				record[semField.FieldName] = value;
		}

		public int AddRec(string table)
		{
			FObject.Records.Add(new KeyValuePair<string, Dictionary<string, object>>(NeedTable(table).Name, new Dictionary<string, object>(StringComparer.InvariantCultureIgnoreCase)));
			return GetRecCount(table) - 1;
		}

		public void DeleteRec(string table, int index)
		{
			var record = Records(table)[index];
			FObject.Records.RemoveAll(r => r.Value == record);
		}
	}
}
