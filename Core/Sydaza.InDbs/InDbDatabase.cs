using System;
using System.Collections.Generic;
using System.Data;
using System.Text.RegularExpressions;
using Mono.Data.Sqlite;

namespace Sydaza.InDbs
{
	/// <summary>
	/// База данных приложения: одно открытое соединение SQLite.
	/// SQL пишется как в T-SQL: имена в [скобках], параметры "?" по порядку.
	/// </summary>
	public class InDbDatabase : IDisposable
	{
		private readonly SqliteConnection FConnection;
		private SqliteTransaction FTransaction;
		private int FTransactionLevel;

		public InDbDatabase(string connectionString)
		{
			FConnection = new SqliteConnection(connectionString);
			FConnection.Open();
		}

		/// <summary>Типы параметров не нужны SQLite: значение передаётся как есть (InDbCommand.ToDbValue).</summary>
		public InDbCommand CreateCommand(string sql, params DataType[] paramTypes)
		{
			return new InDbCommand(this, sql);
		}

		public void Execute(string sql, params object[] values)
		{
			using (InDbCommand command = CreateCommand(sql))
				command.Execute(values);
		}

		/// <summary>Первое поле первой строки запроса; нет строки или NULL - null.</summary>
		internal object QueryValue(string sql, params object[] values)
		{
			using (InDbCommand command = CreateCommand(sql))
			using (IDataReader reader = command.ExecuteReader(values))
				return reader.Read() && !reader.IsDBNull(0) ? reader.GetValue(0) : null;
		}

		public bool TableExists(string tableName)
		{
			return Convert.ToInt64(QueryValue("SELECT count(*) FROM sqlite_master WHERE type = 'table' AND name = ? COLLATE NOCASE", tableName)) > 0;
		}

		/// <summary>Описание таблицы; ApplyChanges создаёт её или добавляет недостающие поля.</summary>
		public InDbTableDef NewTable(string tableName)
		{
			return new InDbTableDef(this, tableName);
		}

		/// <summary>Вложенные транзакции сливаются с внешней.</summary>
		public void BeginTransaction()
		{
			// Only the outermost call opens a SQLite transaction; inner calls just count.
			if (FTransactionLevel++ == 0)
				FTransaction = FConnection.BeginTransaction();
		}

		public void CommitTransaction()
		{
			if (FTransactionLevel == 0)
				throw new InvalidOperationException("Транзакция не начата.");
			if (--FTransactionLevel == 0)
				EndTransaction(true);
		}

		public void RollbackTransaction()
		{
			if (FTransactionLevel == 0)
				throw new InvalidOperationException("Транзакция не начата.");
			// A rollback at any depth discards the whole transaction, and a later outer
			// CommitTransaction then throws "not started".
			FTransactionLevel = 0;
			EndTransaction(false);
		}

		/// <summary>Действие в транзакции; исключение откатывает её.</summary>
		internal void InTransaction(Action action)
		{
			BeginTransaction();
			try
			{
				action();
				CommitTransaction();
			}
			catch
			{
				// A nested RollbackTransaction may already have ended the transaction. Rolling
				// back again would throw and hide the original exception.
				if (FTransactionLevel > 0)
					RollbackTransaction();
				throw;
			}
		}

		private void EndTransaction(bool commit)
		{
			// The field is cleared before Commit so that a failing Commit leaves no stale
			// transaction behind. The using disposes it either way.
			SqliteTransaction transaction = FTransaction;
			FTransaction = null;
			using (transaction)
				if (commit)
					transaction.Commit();
				else
					transaction.Rollback();
		}

		internal SqliteCommand NewSqliteCommand(string sql)
		{
			SqliteCommand command = FConnection.CreateCommand();
			command.CommandText = sql;
			// A command is bound to the transaction open when it is created, so one created before
			// BeginTransaction runs outside it.
			command.Transaction = FTransaction;
			return command;
		}

		/// <summary>Имена полей таблицы (без учёта регистра).</summary>
		internal HashSet<string> GetFieldNames(string tableName)
		{
			HashSet<string> result = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
			using (InDbCommand command = CreateCommand("PRAGMA table_info([" + tableName + "])"))
			using (IDataReader reader = command.ExecuteReader())
				while (reader.Read())
					result.Add(reader.GetString(1));
			return result;
		}

		/// <summary>
		/// LIKE без учёта регистра любых букв, как сравнивала исходная СУБД (встроенный LIKE SQLite - только латинских):
		/// x LIKE y вызывает like(y, x); % - любые символы, _ - один символ. Mono.Data.Sqlite находит функцию по атрибуту.
		/// </summary>
		[SqliteFunction(Name = "like", Arguments = 2, FuncType = FunctionType.Scalar)]
		private class LikeFunction : SqliteFunction
		{
			public override object Invoke(object[] args)
			{
				if (args[0] is DBNull || args[1] is DBNull)
					return null;
				// Regex.Escape leaves % and _ untouched, so they can be replaced afterwards; e.g.
				// the pattern "ab%" becomes "^ab.*$". Singleline lets % match across line breaks.
				// NULL on either side yields NULL, as in SQL.
				string pattern = "^" + Regex.Escape(Convert.ToString(args[0])).Replace("%", ".*").Replace("_", ".") + "$";
				return Regex.IsMatch(Convert.ToString(args[1]), pattern, RegexOptions.IgnoreCase | RegexOptions.CultureInvariant | RegexOptions.Singleline) ? 1 : 0;
			}
		}

		public void Dispose()
		{
			if (FTransaction != null)
				RollbackTransaction();
			FConnection.Dispose();
		}
	}
}
