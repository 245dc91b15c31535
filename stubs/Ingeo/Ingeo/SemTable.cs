// Stand-in for the Ingeo GIS COM API (type library Ingeo; Windows only, not to be had here): a semantic (attribute) table
// of a layer, whose records are kept in the layer's objects, or a reference book, whose rows it keeps. SelectData runs the
// caller's SQL over the rows copied into an in-memory SQLite table named like the DB table, with the column ID first
// for a semantic table.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Xml.Linq;
using Mono.Data.Sqlite;

namespace Ingeo
{
	internal class SemTable : DbElement, IIngeoSemTable, IIngeoRefBook, IIngeoSemDbTable
	{
		internal readonly List<SemField> Fields;

		internal SemTable(IngeoDb db, XElement element) : base(element)
		{
			Fields = element.Elements("field").Select(e => new SemField(db, e)).ToList();
		}

		public string SemDbTableName
		{
			get { return (string)FElement.Attribute("table"); }
		}

		public IIngeoSemFieldInfos FieldInfos
		{
			get { return new SemFieldList(Fields); }
		}

		public IIngeoSemDbTable SemDbTable
		{
			get { return this; }
		}

		private bool IsRefBook
		{
			get { return FElement.Name == "ref-book"; }
		}

		internal SemField NeedField(string name)
		{
			var field = Fields.FirstOrDefault(f => string.Equals(f.FieldName, name, StringComparison.InvariantCultureIgnoreCase));
			if (field == null)
				throw new Exception(string.Format("Не найдено поле \"{0}\" семантической таблицы \"{1}\".", name, Name));
			return field;
		}

		/// <summary>Значения записи (&lt;rec&gt; объекта или &lt;row&gt; справочника) в порядке полей.</summary>
		internal object[] ReadValues(XElement record)
		{
			return Fields.Select(f => f.Parse((string)record.Elements("f").FirstOrDefault(e => string.Equals((string)e.Attribute("name"), f.FieldName, StringComparison.InvariantCultureIgnoreCase)))).ToArray();
		}

		internal IEnumerable<object[]> Rows()
		{
			if (IsRefBook)
				return FElement.Elements("row").Select(ReadValues);
			return FElement.Parent.Elements("object").SelectMany(o => o.Elements("rec")
				.Where(r => string.Equals((string)r.Attribute("table"), Name, StringComparison.InvariantCultureIgnoreCase))
				.Select(r => new object[] { (string)o.Attribute("id") }.Concat(ReadValues(r)).ToArray()));
		}

		public IIngeoDataSet SelectData(string fields, string condition, object parameters)
		{
			var columns = Fields.Select(f => "[" + f.FieldName + "] " + f.SqlType).ToList();
			if (!IsRefBook)
				columns.Insert(0, "[ID] TEXT");
			using (var connection = new SqliteConnection("Data Source=:memory:"))
			{
				connection.Open();
				Execute(connection, "CREATE TABLE [" + SemDbTableName + "] (" + string.Join(", ", columns) + ")");
				string insert = "INSERT INTO [" + SemDbTableName + "] VALUES (" + string.Join(", ", columns.Select(c => "?")) + ")";
				using (var transaction = connection.BeginTransaction())
				{
					foreach (var row in Rows())
						Execute(connection, insert, row);
					transaction.Commit();
				}
				string sql = "SELECT " + fields + " FROM [" + SemDbTableName + "] t" + (string.IsNullOrEmpty(condition) ? "" : " WHERE " + condition);
				using (var command = CreateCommand(connection, sql, parameters as object[] ?? new object[0]))
				using (var reader = command.ExecuteReader())
				{
					var names = Enumerable.Range(0, reader.FieldCount).Select(reader.GetName).ToArray();
					var resultFields = names.Select(n => Fields.FirstOrDefault(f => string.Equals(f.FieldName, n, StringComparison.InvariantCultureIgnoreCase))).ToArray();
					var rows = new List<object[]>();
					while (reader.Read())
						rows.Add(names.Select((n, i) => resultFields[i] != null ? resultFields[i].Convert(reader.GetValue(i)) : reader.GetValue(i)).ToArray());
					return new DataSet(names, rows);
				}
			}
		}

		private static SqliteCommand CreateCommand(SqliteConnection connection, string sql, object[] parameters)
		{
			var command = new SqliteCommand(sql, connection);
			foreach (var value in parameters)
				command.Parameters.Add(new SqliteParameter { Value = value ?? DBNull.Value });
			return command;
		}

		private static void Execute(SqliteConnection connection, string sql, params object[] parameters)
		{
			using (var command = CreateCommand(connection, sql, parameters))
				command.ExecuteNonQuery();
		}
	}

	internal class SemField : IIngeoSemFieldInfo
	{
		private readonly IngeoDb FDb;
		private readonly XElement FElement;
		private readonly Type FType;

		internal SemField(IngeoDb db, XElement element)
		{
			FDb = db;
			FElement = element;
			switch ((string)element.Attribute("type") ?? "string")
			{
				case "int": FType = typeof(int); break;
				case "double": FType = typeof(double); break;
				case "bool": FType = typeof(bool); break;
				case "date": FType = typeof(DateTime); break;
				default: FType = typeof(string); break;
			}
		}

		public string FieldName
		{
			get { return (string)FElement.Attribute("name"); }
		}

		public string Caption
		{
			get { return (string)FElement.Attribute("caption") ?? FieldName; }
		}

		internal string SqlType
		{
			get { return FType == typeof(int) ? "INTEGER" : FType == typeof(double) ? "REAL" : FType == typeof(bool) ? "BOOLEAN" : FType == typeof(DateTime) ? "DATETIME" : "TEXT"; }
		}

		/// <summary>Значение, приведенное к типу поля, или DBNull.Value.</summary>
		internal object Convert(object value)
		{
			if (value == null || value == DBNull.Value)
				return DBNull.Value;
			return System.Convert.ChangeType(value, FType, CultureInfo.InvariantCulture);
		}

		internal object Parse(string text)
		{
			return text == null ? DBNull.Value : Convert(text);
		}

		internal string Format(object value)
		{
			value = Convert(value);
			return value is DateTime ? ((DateTime)value).ToString("s") : System.Convert.ToString(value, CultureInfo.InvariantCulture);
		}

		/// <summary>Текст значения; для поля со справочником (атрибут ref-book) - второе поле строки справочника с этим значением в первом.</summary>
		internal string DisplayText(object value)
		{
			if (value == DBNull.Value)
				return "";
			var refBookId = (string)FElement.Attribute("ref-book");
			if (refBookId != null)
			{
				var row = ((SemTable)FDb.RefBookFromID(refBookId)).Rows().FirstOrDefault(r => r[0].Equals(value));
				if (row != null && row.Length > 1)
					return System.Convert.ToString(row[1]);
			}
			return System.Convert.ToString(value);
		}
	}

	internal class SemFieldList : List<SemField>, IIngeoSemFieldInfos
	{
		internal SemFieldList(IEnumerable<SemField> items) : base(items)
		{
		}

		IIngeoSemFieldInfo IIngeoSemFieldInfos.this[int index]
		{
			get { return this[index]; }
		}
	}
}
