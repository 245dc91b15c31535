using System;
using System.Net;
using Scripting;

namespace Sydaza.ObnoDex.Runtime
{
	/// <summary>
	/// Ошибка платформы, текст которой показывается пользователю.
	/// </summary>
	public class ObnoDexException : Exception
	{
		public ObnoDexException(string message)
			: base(message)
		{
		}

		/// <summary>
		/// Ошибка скрипта: место (format, args) и последняя ошибка скриптового движка.
		/// </summary>
		public ObnoDexException(ScriptControl script, ScriptErrorOperation operation, string format, params object[] args)
			: base(string.Format(format, args) + "\n" + string.Format(
				operation == ScriptErrorOperation.Compile ? "Ошибка компиляции скрипта (строка {0}): {1}" : "Ошибка выполнения скрипта (строка {0}): {1}",
				script.Error.Line, script.Error.Description) + (string.IsNullOrEmpty(script.Error.Text) ? "" : "\n" + script.Error.Text))
		{
		}

		/// <summary>
		/// Подробности ошибки в виде HTML.
		/// </summary>
		public string DetailsHtml
		{
			get { return WebUtility.HtmlEncode(Message).Replace("\n", "<br>"); }
		}
	}
}
