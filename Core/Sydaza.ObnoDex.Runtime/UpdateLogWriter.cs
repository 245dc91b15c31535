/*
 * Writes a session's pending changes to a daily CSV log. CollectUpdates walks each storage's
 * cached objects and nests the results as class name, then operation, then object id, then
 * property values. It skips unmodified objects and classes with nothing to record. Append takes
 * that dictionary, adds the calling stack, encodes both as JSON and appends one quoted line to
 * Log/<date>.csv under the application root folder.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using Sydaza.ParserSupport;

namespace Sydaza.ObnoDex.Runtime
{
	/// <summary>
	/// Журнал изменений: Commit сессии дописывает в Log/yyyy-MM-dd.csv папки приложения строку
	/// "время","учётная запись","JSON", где JSON - {"Stack":[методы ObnoDex, вызвавшие Commit],
	/// "Updates":{"Класс":{"New":{"id":{"Свойство":"значение"}},"Modified":{"id":{"Свойство":["было","стало"]}},
	/// "Deleted":{"id":{"Свойство":"значение"}}}}}. Его читает UpdateLogReader (MiddleTier).
	/// </summary>
	internal static class UpdateLogWriter
	{
		/// <summary>
		/// Serializes appends within this AppDomain so concurrent lines do not interleave in the
		/// file.
		/// </summary>
		private static readonly object FFileLock = new object();

		/// <summary>Изменения несохранённых объектов сессии по классам (пусто, если их нет).</summary>
		public static Dictionary<string, object> CollectUpdates(IEnumerable<DataStorage> storages)
		{
			var updates = new Dictionary<string, object>();
			foreach (DataStorage storage in storages)
			{
				// Each storage gets fresh New, Modified and Deleted buckets, so ids of different
				// classes never mix.
				var operations = new[] { "New", "Modified", "Deleted" }.ToDictionary(name => name, name => new Dictionary<string, object>());
				foreach (DataObject obj in storage.CachedObjects)
				{
					if (!obj.IsModified)
						continue;
					var values = new Dictionary<string, object>();
					foreach (MetadataProperty property in storage.StoredProperties)
					{
						// The id is already the dictionary key; properties whose value type code
						// is Object are left out.
						if (property.IsId || DataObject.ValueTypeCode(property) == TypeCode.Object)
							continue;
						// Deleted objects log original values and new objects current ones,
						// omitting nulls. Modified objects get an [old, new] pair only for changed
						// properties.
						if (obj.IsDeleted || obj.IsNew)
						{
							object value = obj.IsDeleted ? obj.GetOriginal(property) : obj.GetValue(property);
							if (value != null)
								values[property.Name] = ToText(value);
						}
						else if (obj.IsPropertyModified(property))
							values[property.Name] = new[] { ToText(obj.GetOriginal(property)), ToText(obj.GetValue(property)) };
					}
					// New and deleted objects are listed even with no values; a modified object
					// with no changed stored property is dropped. New wins over Deleted when both
					// flags hold.
					if (values.Count > 0 || obj.IsNew || obj.IsDeleted)
						operations[obj.IsNew ? "New" : obj.IsDeleted ? "Deleted" : "Modified"][obj.Id.ToString()] = values;
				}
				if (operations.Values.Any(objects => objects.Count > 0))
					updates[storage.Class.Name] = operations;
			}
			return updates;
		}

		public static void Append(DataSession session, Dictionary<string, object> updates)
		{
			string folder = Path.Combine(session.Application.Settings.RootFolder, "Log");
			Directory.CreateDirectory(folder);
			DateTime now = DateTime.Now;
			string json = Json.Encode(new Dictionary<string, object> { { "Stack", GetStack() }, { "Updates", updates } });
			// Timestamp and file name use local time; every field is CSV-quoted and the line ends
			// in CRLF.
			string line = Quote(now.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture)) + "," + Quote(session.UserAccount) + "," + Quote(json) + "\r\n";
			// UTF-8 without a BOM, so appending to an existing file never puts a byte-order mark
			// mid-file.
			lock (FFileLock)
				File.AppendAllText(Path.Combine(folder, now.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture) + ".csv"), line, new UTF8Encoding(false));
		}

		/// <summary>Методы сборки ObnoDex вне ядра, из которых вызван Commit, от ближнего к дальнему.</summary>
		private static string[] GetStack()
		{
			// Keeps only frames of methods declared in this assembly outside this namespace,
			// nearest first. Distinct collapses repeated methods, such as recursive calls, to one
			// entry.
			return new StackTrace().GetFrames().Select(frame => frame.GetMethod())
				.Where(method => method != null && method.DeclaringType != null && method.DeclaringType.Assembly == typeof(UpdateLogWriter).Assembly
					&& method.DeclaringType.Namespace != typeof(UpdateLogWriter).Namespace)
				.Select(method => method.DeclaringType.FullName + "." + method.Name).Distinct().ToArray();
		}

		private static string ToText(object value)
		{
			// Dates use the fixed dd.MM.yyyy HH:mm:ss format and everything else the invariant
			// culture; null becomes an empty string.
			return value is DateTime ? ((DateTime)value).ToString("dd.MM.yyyy HH:mm:ss", CultureInfo.InvariantCulture) : Convert.ToString(value, CultureInfo.InvariantCulture);
		}

		private static string Quote(string value)
		{
			// Doubles embedded quotes, so ab"c becomes "ab""c"; null becomes two quote marks.
			return "\"" + (value ?? string.Empty).Replace("\"", "\"\"") + "\"";
		}
	}
}
