namespace Sydaza.ObnoDex.Utility.Log {
	/// <summary>Вид записи журнала утилиты.</summary>
	public enum EventKind {
		/// <summary>
		/// Written by name into the kind attribute of log entries, so renaming a member changes
		/// newly stored logs.
		/// </summary>
		Information,
		Warning,
		Error
	}
}
