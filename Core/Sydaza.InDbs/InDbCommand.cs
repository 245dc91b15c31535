/*
 * Runs one SQL text against the SQLite database with parameters bound by position. Each Execute or
 * ExecuteReader call asks the database for a fresh SqliteCommand, disposes the previous one and
 * binds the arguments in order after converting them with ToDbValue. Only the latest command is
 * kept, and Dispose releases it.
 */
using System;
using System.Data;
using Mono.Data.Sqlite;

namespace Sydaza.InDbs
{
	/// <summary>Команда SQL с параметрами "?", значения которых передаются по порядку.</summary>
	public class InDbCommand : IDisposable
	{
		private readonly InDbDatabase FDatabase;
		private readonly string FSql;
		private SqliteCommand FCommand;

		internal InDbCommand(InDbDatabase database, string sql)
		{
			FDatabase = database;
			FSql = sql;
		}

		public void Execute(params object[] values)
		{
			Prepare(values).ExecuteNonQuery();
		}

		public IDataReader ExecuteReader(params object[] values)
		{
			return Prepare(values).ExecuteReader();
		}

		private SqliteCommand Prepare(object[] values)
		{
			if (FCommand != null)
				FCommand.Dispose();
			FCommand = FDatabase.NewSqliteCommand(FSql);
			// A null params array, as from Execute(null), binds one NULL parameter rather than
			// none.
			values = values ?? new object[] { null };
			for (int i = 0; i < values.Length; i++)
			{
				SqliteParameter parameter = FCommand.CreateParameter();
				parameter.Value = ToDbValue(values[i]);
				FCommand.Parameters.Add(parameter);
			}
			return FCommand;
		}

		/// <summary>Значение для SQLite: идентификаторы и прочие объекты - строкой, bool - 1/0.</summary>
		private static object ToDbValue(object value)
		{
			if (value == null || value is DBNull)
				return DBNull.Value;
			// Booleans are written as 1 or 0.
			if (value is bool)
				return (bool)value ? 1 : 0;
			if (value is string || value is DateTime || value is byte[] || value.GetType().IsPrimitive || value is decimal)
				return value;
			if (value is Enum)
				return Convert.ToInt32(value);
			// Any other object, such as a DataId, is bound as its ToString text.
			return value.ToString();
		}

		public void Dispose()
		{
			if (FCommand != null)
				FCommand.Dispose();
			FCommand = null;
		}
	}
}
