using System;

namespace Sydaza.ObnoDex.Utility.Log {
	/// <summary>Журнал утилиты: записи (вид, ссылка, текст, группа, стек вызовов) уходят в AddToLog наследника.</summary>
	public abstract class UtilityLog : IDisposable {

		/// <summary>
		/// url and group are optional. No stack trace is stored for plain messages.
		/// </summary>
		public void Append(EventKind kind, string description, string url = null, string group = null) {
			AddToLog(kind, url, description, group, null);
		}

		public void Append(EventKind kind, Exception e) {
			// The message becomes the description, and the full e.ToString() is stored as the
			// stack trace.
			AddToLog(kind, null, e.Message, null, e.ToString());
		}

		protected abstract void AddToLog(EventKind kind, string url, string description, string group, string stackTrace);

		/// <summary>
		/// Does nothing by default. Derived logs release their storage here.
		/// </summary>
		public virtual void Dispose() {
		}
	}
}
