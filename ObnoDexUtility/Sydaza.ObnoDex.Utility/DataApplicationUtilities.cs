/*
 * Loads a utility launch from its database record and finds the utility class to run.
 * GetUtilityRunParameters reads the record and creates the launch log, which takes ownership of
 * the database connection. The log is also kept in FLog, so a later NeedUtilityClass failure is
 * written into the same record. The caller disposes the returned log.
 */
using System;
using System.Data;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Xml.Linq;
using Sydaza.InDbs;
using Sydaza.ObnoDex.Runtime;
using Sydaza.ObnoDex.Utility.Log;

namespace Sydaza.ObnoDex.Utility {
	/// <summary>
	/// Запуск утилит приложения: запись запуска в таблице _ObnoDexUtilityLog (ID, Context, ClassName, MethodName,
	/// Parameters) и поиск класса утилиты среди загруженных сборок и сборок папки Web/bin приложения.
	/// </summary>
	public class DataApplicationUtilities {
		private readonly ApplicationSettings FSettings;
		/// <summary>
		/// Stays null until GetUtilityRunParameters succeeds in creating the log. Until then, class
		/// lookup failures are only thrown, not logged.
		/// </summary>
		private UtilityLog FLog;

		public DataApplicationUtilities(ApplicationSettings settings) {
			FSettings = settings;
		}

		/// <summary>Читает запись запуска; log пишет в неё же (закрывает вызывающий).</summary>
		public void GetUtilityRunParameters(string logId, out string utilityContext, out string className, out string methodName, out XElement parameters, out UtilityLog log) {
			log = null;
			// The connection is opened here. On success it passes to the log; on failure the catch
			// block closes it.
			InDbDatabase db = new InDbDatabase(FSettings.DbConfig.GetConnectionString(FSettings.RootFolder));
			try {
				string parametersXml;
				using (InDbCommand command = db.CreateCommand("SELECT [Context], [ClassName], [MethodName], [Parameters] FROM [" + UtilityLaunchLog.TableName + "] WHERE [ID] = ?"))
				using (IDataReader reader = command.ExecuteReader(logId)) {
					if (!reader.Read())
						throw new Exception(String.Format("Запись запуска утилиты \"{0}\" не найдена.", logId));
					// A missing context stays null, while missing text fields become "" so later
					// code can call string methods on them.
					utilityContext = reader.IsDBNull(0) ? null : reader.GetString(0);
					className = reader.IsDBNull(1) ? "" : reader.GetString(1);
					methodName = reader.IsDBNull(2) ? "" : reader.GetString(2);
					parametersXml = reader.IsDBNull(3) ? "" : reader.GetString(3);
				}
				// From here on the log owns db and closes it in its Dispose.
				log = FLog = new UtilityLaunchLog(db, logId);
				// A blank or whitespace-only Parameters value means no parameters and gives null
				// instead of a parse error.
				parameters = parametersXml.Trim() == "" ? null : XElement.Parse(parametersXml);
			} catch {
				// The database is closed only if no log took it. Once the log exists, the log is
				// left to close it.
				if (log == null)
					db.Dispose();
				throw;
			}
		}

		/// <summary>Тип класса утилиты по полному имени; UtilityClassNotFoundException, если его нет.</summary>
		public Type NeedUtilityClass(string className, bool ignoreCase) {
			// Lookup order: Type.GetType first, then every assembly already loaded.
			Type result = Type.GetType(className, false, ignoreCase)
				?? AppDomain.CurrentDomain.GetAssemblies().Select(a => a.GetType(className, false, ignoreCase)).FirstOrDefault(t => t != null);
			string binFolder = Path.Combine(FSettings.RootFolder, "Web", "bin");
			// The Web/bin DLLs are loaded only when nothing has been found yet. FirstOrDefault
			// stops at the first match, so later files are never loaded.
			if (result == null && Directory.Exists(binFolder))
				result = Directory.GetFiles(binFolder, "*.dll").Select(f => {
					try {
						return Assembly.LoadFrom(f).GetType(className, false, ignoreCase);
					} catch (BadImageFormatException) {
						return null;
					}
				}).FirstOrDefault(t => t != null);
			// IsSubclassOf is false for UtilityClass itself, so the base class, abstract classes
			// and unrelated types all count as not found.
			if (result == null || result.IsAbstract || !result.IsSubclassOf(typeof(UtilityClass))) {
				UtilityClassNotFoundException e = new UtilityClassNotFoundException(String.Format("Класс утилиты \"{0}\" не найден.", className));
				// The failure is recorded in the launch record before throwing, but only when a
				// launch log exists.
				if (FLog != null)
					FLog.Append(EventKind.Error, e.Message);
				throw e;
			}
			return result;
		}
	}
}
