using System;
using System.Net;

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
		/// Подробности ошибки в виде HTML.
		/// </summary>
		public virtual string DetailsHtml
		{
			get { return WebUtility.HtmlEncode(Message).Replace("\n", "<br>"); }
		}
	}
}
