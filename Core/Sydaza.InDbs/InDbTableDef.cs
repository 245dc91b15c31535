/*
 * Collects a table's columns and indexes, then brings the SQLite schema up to them in
 * ApplyChanges. Each column's SQL type is computed when the column is added, through
 * InDbUtils.SqlTypeName. A new table gets all columns and the primary key in one CREATE TABLE. An
 * existing table only gets ALTER TABLE ADD COLUMN for names it lacks, so types and keys of columns
 * that already exist stay as they are. Indexes other than the primary key are then created with IF
 * NOT EXISTS.
 */
using System.Collections.Generic;
using System.Text;

namespace Sydaza.InDbs
{
	/// <summary>
	/// Описание таблицы. ApplyChanges создаёт таблицу, если её нет, иначе добавляет недостающие поля;
	/// недостающие индексы создаются в обоих случаях.
	/// </summary>
	public class InDbTableDef
	{
		private readonly InDbDatabase FDatabase;
		private readonly string FName;
		private readonly List<KeyValuePair<string, string>> FFields = new List<KeyValuePair<string, string>>();
		private readonly List<InDbIndexDef> FIndexes = new List<InDbIndexDef>();

		internal InDbTableDef(InDbDatabase database, string name)
		{
			FDatabase = database;
			FName = name;
		}

		public InDbIndexDef PrimaryKey { get; set; }

		public void AddNewFieldDef(string name, DataType type, int length = 0)
		{
			FFields.Add(new KeyValuePair<string, string>(name, InDbUtils.SqlTypeName(type, length)));
		}

		public InDbIndexDef AddNewIndexDef(params string[] fields)
		{
			InDbIndexDef index = new InDbIndexDef(fields);
			FIndexes.Add(index);
			return index;
		}

		public void ApplyChanges()
		{
			if (!FDatabase.TableExists(FName))
			{
				StringBuilder sql = new StringBuilder("CREATE TABLE [").Append(FName).Append("] (");
				for (int i = 0; i < FFields.Count; i++)
					sql.Append(i > 0 ? ", [" : "[").Append(FFields[i].Key).Append("] ").Append(FFields[i].Value);
				if (PrimaryKey != null)
					sql.Append(", PRIMARY KEY (").Append(FieldList(PrimaryKey)).Append(")");
				FDatabase.Execute(sql.Append(")").ToString());
			}
			else
			{
				HashSet<string> existing = FDatabase.GetFieldNames(FName);
				foreach (KeyValuePair<string, string> field in FFields)
					if (!existing.Contains(field.Key))
						FDatabase.Execute(string.Format("ALTER TABLE [{0}] ADD COLUMN [{1}] {2}", FName, field.Key, field.Value));
			}
			// Example: an index on Client and Date in table Orders becomes [Orders_Client_Date] ON
			// [Orders] ([Client], [Date]). Because the name comes from the field list, the same
			// list added twice maps to one index. The object assigned as PrimaryKey is skipped
			// here, since the key is created with the table.
			foreach (InDbIndexDef index in FIndexes)
				if (index != PrimaryKey)
					FDatabase.Execute(string.Format("CREATE INDEX IF NOT EXISTS [{0}_{1}] ON [{0}] ({2})",
						FName, string.Join("_", index.Fields), FieldList(index)));
		}

		private static string FieldList(InDbIndexDef index)
		{
			return "[" + string.Join("], [", index.Fields) + "]";
		}
	}
}
