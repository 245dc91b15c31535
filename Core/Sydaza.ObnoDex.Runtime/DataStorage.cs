/*
 * Keeps one DataObject per id for a class within a session, creating objects through GetObject and
 * filling them from query rows. Queries build their SQL in FromWhere: a condition over property
 * names is translated to fields by TranslateCondition and TranslatePath, and the class order is
 * appended unless the condition has its own ORDER BY. Select runs the SQL, fills the cached
 * objects and applies the load plan. WriteChanges issues DELETE, INSERT or UPDATE for modified
 * cached objects, and AcceptChanges or RejectChanges then brings the cache in line, dropping
 * deleted or new objects respectively.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using Sydaza.InDbs;

namespace Sydaza.ObnoDex.Runtime
{
	/// <summary>
	/// Объекты одного класса в сессии: кэш по id, запросы к таблице класса и запись изменений.
	/// Условия запросов - SQL над таблицей класса с параметрами "?" и именами полей в [скобках].
	/// </summary>
	public class DataStorage
	{
		private readonly DataSession FSession;
		private readonly MetadataClass FClass;
		/// <summary>
		/// Identity cache: every lookup by one id returns the same instance, so changes made
		/// through one reference are seen by all. Entries leave it only in AcceptChanges and
		/// RejectChanges.
		/// </summary>
		private readonly Dictionary<DataId, DataObject> FObjects = new Dictionary<DataId, DataObject>();
		private readonly List<MetadataProperty> FStoredProperties = new List<MetadataProperty>();
		/// <summary>
		/// Case-insensitive, so a reader column name matches a DataField whatever its case; if two
		/// properties share a DataField, the later one wins.
		/// </summary>
		private readonly Dictionary<string, MetadataProperty> FFieldProperties = new Dictionary<string, MetadataProperty>(StringComparer.OrdinalIgnoreCase);
		private readonly DataObject FNullObject;

		internal DataStorage(DataSession session, MetadataClass metadataClass)
		{
			FSession = session;
			FClass = metadataClass;
			foreach (MetadataProperty property in metadataClass.Properties)
				if (!string.IsNullOrEmpty(property.DataField))
				{
					FStoredProperties.Add(property);
					FFieldProperties[property.DataField] = property;
				}
			// One shared object for the empty id, returned for null or empty ids and never put
			// into the cache.
			FNullObject = new DataObject(this, DataId.Empty, false);
		}

		public DataSession Session
		{
			get { return FSession; }
		}

		internal MetadataClass Class
		{
			get { return FClass; }
		}

		/// <summary>Пустой объект этого класса.</summary>
		public DataObject NullObject
		{
			get { return FNullObject; }
		}

		public DataObject this[DataId id]
		{
			get { return GetObject(id); }
		}

		/// <summary>Объект по id (данные читаются при первом обращении); пустой id - пустой объект.</summary>
		public DataObject GetObject(DataId id)
		{
			if (id == null || id.IsEmpty)
				return FNullObject;
			DataObject result;
			if (!FObjects.TryGetValue(id, out result))
				FObjects.Add(id, result = new DataObject(this, id, false));
			return result;
		}

		public DataObject AddNew()
		{
			return AddExisting(FSession.GenerateId());
		}

		/// <summary>Новый объект с заданным id (записывается в базу при Commit).</summary>
		public DataObject AddExisting(DataId id)
		{
			DataObject result;
			// An id is refused while its cached object is new or not in error; only a cached
			// object that is not new and reports IsError is replaced.
			if (FObjects.TryGetValue(id, out result) && (result.IsNew || !result.IsError))
				throw new ObnoDexException(string.Format("Объект \"{0}[{1}]\" уже существует.", FClass.Name, id));
			FObjects[id] = result = new DataObject(this, id, true);
			return result;
		}

		public DataObject QueryObject(string loadPlan, DataId id)
		{
			return QueryObject(LoadPlan.Parse(FClass, loadPlan), id);
		}

		/// <summary>Перечитывает объект из базы и загружает то, что указано в плане.</summary>
		public DataObject QueryObject(LoadPlan loadPlan, DataId id)
		{
			DataObject result = GetObject(id);
			// Null and new objects have no row to reread and are returned as they are. For the
			// others Load always runs, and the plan is applied only if the object is not in error
			// afterwards.
			if (!result.IsNull && !result.IsNew)
			{
				Load(result);
				if (!result.IsError)
					loadPlan.Apply(new[] { result });
			}
			return result;
		}

		public DataObjectList Query(string loadPlan)
		{
			return Query(loadPlan, null, new object[0]);
		}

		public DataObjectList Query(string loadPlan, string condition, params object[] parameters)
		{
			int rows;
			return Select(LoadPlan.Parse(FClass, loadPlan), FromWhere(condition) + OrderByClause(condition), parameters, out rows);
		}

		public DataObjectList Query(string loadPlan, DataId[] ids)
		{
			return Query(LoadPlan.Parse(FClass, loadPlan), ids);
		}

		public DataObjectList Query(LoadPlan plan, DataId[] ids)
		{
			DataObjectList result = new DataObjectList();
			// Ids go in portions of 500, so each IN list has at most 500 parameters: 1200 ids give
			// three queries of 500, 500 and 200. An empty array runs no query and returns an empty
			// list.
			for (int start = 0; start < ids.Length; start += 500)
			{
				DataId[] portion = ids.Skip(start).Take(500).ToArray();
				string condition = string.Format("[{0}] IN ({1})", FClass.IDProperty.DataField, string.Join(", ", portion.Select(id => "?")));
				int rows;
				result.AddRange(Select(plan, FromWhere(condition), portion, out rows));
			}
			return result;
		}

		/// <summary>Запрос порциями: число объектов сразу, объекты - по мере перебора.</summary>
		public IEnumerable<DataObject> Query(int portionSize, out int count, string loadPlan, string condition, params object[] parameters)
		{
			string fromWhere = FromWhere(condition);
			// The count is taken at once by a separate COUNT(*) with the same condition and
			// parameters, before any portion is read, so it can differ from the rows enumerated
			// later.
			count = Convert.ToInt32(FSession.Db.QueryValue("SELECT COUNT(*)" + fromWhere, parameters));
			return QueryPortions(portionSize, LoadPlan.Parse(FClass, loadPlan), fromWhere + OrderByClause(condition), parameters);
		}

		private IEnumerable<DataObject> QueryPortions(int portionSize, LoadPlan plan, string sql, object[] parameters)
		{
			// Each portion query runs only when enumeration reaches it. With portionSize 100 the
			// offsets are 0, 100, 200 and so on; with exactly 200 rows the third query returns 0
			// rows and ends the loop. A portionSize of 0 or less runs one query without LIMIT.
			for (int start = 0; ; start += portionSize)
			{
				int rows;
				DataObjectList portion = Select(plan, portionSize > 0 ? sql + " LIMIT " + portionSize + " OFFSET " + start : sql, parameters, out rows);
				foreach (DataObject obj in portion)
					yield return obj;
				// rows counts raw rows, including deleted objects that Select left out, so a
				// portion thinned by deletions does not end the loop early.
				if (portionSize <= 0 || rows < portionSize)
					yield break;
			}
		}

		private string FromWhere(string condition)
		{
			// A null or empty condition gives no WHERE clause.
			return string.Format(" FROM [{0}]", FClass.DataTable) + (string.IsNullOrEmpty(condition) ? "" : " WHERE " + TranslateCondition(FClass, condition));
		}

		/// <summary>
		/// Условие над свойствами - в SQL над полями: имя свойства (можно в [скобках], можно с окончанием Property,
		/// как пишет 015: HistoryEndDateProperty) становится [полем],
		/// путь Ссылка.Свойство - подзапросом к таблице класса ссылки, путь IdentNameПотомка.Свойство (009 SelectHandler) -
		/// подзапросом к первому потомку в порядке его класса. У таблицы подзапроса свой псевдоним [_1], [_2] ...
		/// Строки '...', ORDER BY и прочие слова не меняются; + рядом со строкой '...' - склейка строк SQLite ||.
		/// </summary>
		private static string TranslateCondition(MetadataClass metadataClass, string condition)
		{
			// Matches quoted literals (with doubled quotes), the ORDER BY phrase, identifier paths
			// with optional brackets and dots, and a plus next to a literal. Matches that start
			// with a quote or contain whitespace stay as written, the plus becomes ||, and paths
			// go to TranslatePath. A path that resolves to nothing, such as a keyword or function
			// name, stays as written, so "Name = ? ORDER BY Name" has both Name occurrences
			// translated.
			return Regex.Replace(condition, @"'(?:[^']|'')*'|\b(?i:ORDER\s+BY)\b|\[?[^\W\d]\w*\]?(?:\.\[?[^\W\d]\w*\]?)*|(?<='\s*)\+|\+(?=\s*')", match =>
				match.Value == "+" ? "||" : Regex.IsMatch(match.Value, @"^'|\s") ? match.Value : TranslatePath(metadataClass, metadataClass.DataTable, match.Value.Replace("[", "").Replace("]", "").Split('.'), 0) ?? match.Value);
		}

		private static string TranslatePath(MetadataClass metadataClass, string table, string[] path, int index)
		{
			// The alias depends on path depth (_1 for the first subquery level, _2 for the next),
			// so nested subqueries do not clash.
			string alias = "_" + (index + 1);
			MetadataProperty property = metadataClass.Properties.Find(path[index]);
			// Only when the full name finds no property, a trailing "Property" (8 characters) is
			// cut off and the search repeated.
			if (property == null && path[index].EndsWith("Property"))
				property = metadataClass.Properties.Find(path[index].Substring(0, path[index].Length - 8));
			// A segment that is not a property, with more segments after it, is tried as a child
			// class IdentName. The subquery takes the child row whose aggregation field equals the
			// outer id, the first one by the child's OrderBy or else by its id.
			if (property == null && index < path.Length - 1)
			{
				MetadataChildRef childRef = metadataClass.Childs.FirstOrDefault(c => c.ChildClass.IdentName == path[index]);
				if (childRef == null)
					return null;
				MetadataClass childClass = childRef.ChildClass;
				string childField = TranslatePath(childClass, alias, path, index + 1);
				return childField == null ? null : string.Format("(SELECT {0} FROM [{1}] AS [{2}] WHERE [{2}].[{3}] = [{4}].[{5}] ORDER BY {6} LIMIT 1)",
					childField, childClass.DataTable, alias, childRef.AggregationRef.Association.Property.DataField, table, metadataClass.IDProperty.DataField,
					string.IsNullOrEmpty(childClass.OrderBy) ? childClass.IDProperty.DataField : childClass.OrderBy);
			}
			if (property == null)
				return null;
			// table is the class table at the top level and the subquery alias below it.
			string field = string.Format("[{0}].[{1}]", table, property.DataField);
			if (index == path.Length - 1)
				return field;
			// Only a link to exactly one class can be followed. For "Owner.Name", with Owner
			// linking to class Person, the result is (SELECT [_1].[Name field] FROM [Person table]
			// AS [_1] WHERE [_1].[Person id field] = [class table].[Owner field]).
			if (!property.IsLink || property.Association.Refs.Count != 1)
				return null;
			MetadataClass refClass = property.Association.Refs[0].RefClass;
			string refField = TranslatePath(refClass, alias, path, index + 1);
			return refField == null ? null : string.Format("(SELECT {0} FROM [{1}] AS [{2}] WHERE [{2}].[{3}] = {4})",
				refField, refClass.DataTable, alias, refClass.IDProperty.DataField, field);
		}

		/// <summary>Итоги: SELECT выражение (над свойствами, как условие) по строкам таблицы класса.</summary>
		public Totals QueryTotals(string select, string condition, object[] parameters, string orderBy)
		{
			Totals result = new Totals();
			// The select and orderBy expressions go through the same translation as conditions, so
			// they can use property names and paths. Each row's values are copied into a TotalsRow
			// in column order.
			string sql = "SELECT " + TranslateCondition(FClass, select) + FromWhere(condition) + (string.IsNullOrEmpty(orderBy) ? "" : " ORDER BY " + TranslateCondition(FClass, orderBy));
			using (InDbCommand command = FSession.Db.CreateCommand(sql))
			using (IDataReader reader = command.ExecuteReader(parameters))
				while (reader.Read())
				{
					object[] values = new object[reader.FieldCount];
					reader.GetValues(values);
					result.Add(new TotalsRow(values));
				}
			return result;
		}

		/// <summary>Порядок класса, если условие не задаёт свой (009 SelectHandler дописывает ORDER BY к условию).</summary>
		private string OrderByClause(string condition)
		{
			// A null condition counts as empty. The class order is added only when the condition
			// has no ORDER BY of its own, in any letter case.
			return string.IsNullOrEmpty(FClass.OrderBy) || Regex.IsMatch(condition ?? "", @"\bORDER\s+BY\b", RegexOptions.IgnoreCase) ? "" : " ORDER BY " + FClass.OrderBy;
		}

		/// <summary>Объекты по строкам запроса (без удалённых в сессии) с загрузкой по плану.</summary>
		private DataObjectList Select(LoadPlan plan, string fromWhere, object[] parameters, out int rows)
		{
			DataObjectList result = new DataObjectList();
			rows = 0;
			using (InDbCommand command = FSession.Db.CreateCommand("SELECT *" + fromWhere))
			using (IDataReader reader = command.ExecuteReader(parameters))
			{
				// The id column is located by the id property's DataField, and its value is read
				// as a string.
				int idField = reader.GetOrdinal(FClass.IDProperty.DataField);
				while (reader.Read())
				{
					rows++;
					// GetObject returns the cached instance, so the row is filled into the same
					// object other references hold. Objects deleted in the session are still
					// filled but left out of the result.
					DataObject obj = GetObject(new DataId(Convert.ToString(reader.GetValue(idField))));
					obj.Fill(reader);
					if (!obj.IsDeleted)
						result.Add(obj);
				}
			}
			// The plan is applied once to the whole list, after the reader is closed.
			plan.Apply(result);
			return result;
		}

		internal void Load(DataObject obj)
		{
			using (InDbCommand command = FSession.Db.CreateCommand(
				string.Format("SELECT * FROM [{0}] WHERE [{1}] = ?", FClass.DataTable, FClass.IDProperty.DataField)))
			using (IDataReader reader = command.ExecuteReader(obj.Id.ToString()))
			{
				// With no row the object is marked not found.
				if (reader.Read())
					obj.Fill(reader);
				else
					obj.SetNotFound();
			}
		}

		internal MetadataProperty FindFieldProperty(string fieldName)
		{
			MetadataProperty result;
			FFieldProperties.TryGetValue(fieldName, out result);
			return result;
		}

		internal IEnumerable<MetadataProperty> StoredProperties
		{
			get { return FStoredProperties; }
		}

		internal IEnumerable<DataObject> CachedObjects
		{
			get { return FObjects.Values; }
		}

		/// <summary>Записывает новые, изменённые и удалённые объекты (транзакцию открывает сессия).</summary>
		internal void WriteChanges()
		{
			string idField = FClass.IDProperty.DataField;
			// Unmodified objects are skipped. A deleted object gets only a DELETE by id. New and
			// changed objects write the property and value pairs from GetChangedValues, and no
			// statement runs when there are none.
			foreach (DataObject obj in FObjects.Values)
			{
				if (!obj.IsModified)
					continue;
				if (obj.IsDeleted)
				{
					FSession.Db.Execute(string.Format("DELETE FROM [{0}] WHERE [{1}] = ?", FClass.DataTable, idField), obj.Id);
					continue;
				}
				var values = obj.GetChangedValues(obj.IsNew).ToList();
				if (values.Count == 0)
					continue;
				StringBuilder sql = new StringBuilder();
				if (obj.IsNew)
					sql.AppendFormat("INSERT INTO [{0}] ([{1}]) VALUES ({2})", FClass.DataTable,
						string.Join("], [", values.Select(v => v.Key.DataField)), string.Join(", ", values.Select(v => "?")));
				else
					sql.AppendFormat("UPDATE [{0}] SET {1} WHERE [{2}] = ?", FClass.DataTable,
						string.Join(", ", values.Select(v => "[" + v.Key.DataField + "] = ?")), idField);
				List<object> parameters = values.Select(v => v.Value).ToList();
				// In an UPDATE the SET values come first in field order and the id comes last for
				// the WHERE; an INSERT has only the values.
				if (!obj.IsNew)
					parameters.Add(obj.Id);
				FSession.Db.Execute(sql.ToString(), parameters.ToArray());
			}
		}

		internal void AcceptChanges()
		{
			// Iterating over a copy lets entries be removed inside the loop. Deleted objects leave
			// the cache after a commit, and all other objects accept their changes.
			foreach (DataObject obj in FObjects.Values.ToList())
				if (obj.IsDeleted)
					FObjects.Remove(obj.Id);
				else
					obj.AcceptChanges();
		}

		internal void RejectChanges()
		{
			// New objects are dropped from the cache, and all others revert their changes.
			foreach (DataObject obj in FObjects.Values.ToList())
				if (obj.IsNew)
					FObjects.Remove(obj.Id);
				else
					obj.RejectChanges();
		}
	}
}
