/*
 * Escapes text for HTML and appends it to a StringBuilder, either bare or wrapped in a styled
 * span.
 */
using System.Text;

namespace ObnoDex.MiddleTier
{
	/// <summary>Построение HTML-текста подробностей ошибок.</summary>
	public class HtmlFormatter
	{
		/// <summary>Кодирует текст для HTML; переводы строк становятся &lt;br&gt;.</summary>
		public static string EncodeHtml(string text)
		{
			// "&" is replaced first so the entities added by later replacements are not escaped
			// again. "\r\n" goes before "\n" so a Windows line break gives one <br>, not two. Null
			// becomes an empty string.
			return (text ?? "").Replace("&", "&amp;").Replace("<", "&lt;").Replace(">", "&gt;").Replace("\"", "&quot;").Replace("\r\n", "<br>").Replace("\n", "<br>");
		}

		public static void AppendText(StringBuilder html, string text)
		{
			html.Append(EncodeHtml(text));
		}

		public static void AppendText(StringBuilder html, string text, string cssStyle)
		{
			html.Append("<span style=\"").Append(cssStyle).Append("\">").Append(EncodeHtml(text)).Append("</span>");
		}
	}
}
