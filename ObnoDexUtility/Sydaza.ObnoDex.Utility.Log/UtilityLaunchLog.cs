/*
 * Writes a utility's log into its launch record. The constructor marks the record as running, and
 * each entry is appended to the Log column. Dispose writes the final state and end time, then
 * closes the database. The record is found by launch ID on every update. The log owns the database
 * it was given.
 */
using System;
using System.Xml.Linq;
using Sydaza.InDbs;
using Sydaza.Utils;

namespace Sydaza.ObnoDex.Utility.Log {
	/// <summary>
	/// Журнал в записи запуска утилиты (таблица _ObnoDexUtilityLog): записи дописываются в поле Log
	/// элементами entry, Dispose ставит State (Completed или Failed, если были ошибки) и EndTime.
	/// </summary>
	internal class UtilityLaunchLog : UtilityLog {
		internal const string TableName = "_ObnoDexUtilityLog";

		private readonly InDbDatabase FDb;
		private readonly string FLaunchId;
		private bool FHasErrors;

		internal UtilityLaunchLog(InDbDatabase db, string launchId) {
			FDb = db;
			FLaunchId = launchId;
			// Starting resets EndTime and Log, so re-running a launch record replaces its earlier
			// output instead of appending to it.
			Update("[State] = 'Running', [StartTime] = ?, [EndTime] = NULL, [Log] = NULL", DateTime.Now);
		}

		protected override void AddToLog(EventKind kind, string url, string description, string group, string stackTrace) {
			// The flag stays set once any error entry is written. Warnings do not set it.
			FHasErrors |= kind == EventKind.Error;
			XElement entry = new XElement("entry", new XAttribute("kind", kind), new XAttribute("time", XStrUtils.ToXStr(DateTime.Now)), description);
			if (!String.IsNullOrEmpty(url))
				entry.Add(new XAttribute("url", url));
			if (!String.IsNullOrEmpty(group))
				entry.Add(new XAttribute("group", group));
			if (!String.IsNullOrEmpty(stackTrace))
				entry.Add(new XElement("stack-trace", stackTrace));
			// Each entry is one unformatted XML line plus "\n", concatenated onto the column.
			// ifnull turns the NULL set by the constructor into an empty string so the first
			// append works.
			Update("[Log] = ifnull([Log], '') || ?", entry.ToString(SaveOptions.DisableFormatting) + "\n");
		}

		public override void Dispose() {
			base.Dispose();
			// The base Dispose runs first. The state update needs the database, so FDb is closed
			// only after it.
			Update("[State] = ?, [EndTime] = ?", FHasErrors ? "Failed" : "Completed", DateTime.Now);
			FDb.Dispose();
		}

		private void Update(string assignments, params object[] values) {
			using (InDbCommand command = FDb.CreateCommand("UPDATE [" + TableName + "] SET " + assignments + " WHERE [ID] = ?")) {
				// The launch ID is appended as the last parameter to match the trailing "[ID] =
				// ?". For example, ("Failed", now) becomes ("Failed", now, id).
				Array.Resize(ref values, values.Length + 1);
				values[values.Length - 1] = FLaunchId;
				command.Execute(values);
			}
		}
	}
}
