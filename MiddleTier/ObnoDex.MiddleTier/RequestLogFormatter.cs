using System.IO;
using System.Text;
using System.Xml;
using Sydaza.ObnoDex.Runtime;

namespace ObnoDex.MiddleTier
{
	public class RequestLogFormatter : HtmlFormatter
	{
		public class Styles
		{
			public const string Bold = "font-weight: bold;";
		}

		public static string CreateUnifiedErrorXml(XmlDocument logEntry)
		{
			XmlDocument errorDocument = new XmlDocument();
			XmlElement errorElement = errorDocument.CreateElement("Error");
			errorDocument.AppendChild(errorElement);
			XmlElement messageElement = errorDocument.CreateElement("Message");
			errorElement.AppendChild(messageElement);
			XmlElement detailsElement = errorDocument.CreateElement("Details");
			errorElement.AppendChild(detailsElement);
			XmlElement detailsHtmlElement = errorDocument.CreateElement("DetailsHtml");
			errorElement.AppendChild(detailsHtmlElement);

			XmlElement sourceMessageElement = (XmlElement)logEntry.DocumentElement.SelectSingleNode("Error/Message");
			XmlElement sourceDetailsElement = (XmlElement)logEntry.DocumentElement.SelectSingleNode("Error/Details");

			// A missing source element leaves its copy without text. The HTML fragment is assigned
			// as InnerText, so it is stored escaped rather than as child markup.
			messageElement.InnerText = sourceMessageElement != null ? sourceMessageElement.InnerText : null;
			detailsElement.InnerText = sourceDetailsElement != null ? sourceDetailsElement.InnerText : null;
			detailsHtmlElement.InnerText = CreateDetailsHtml(logEntry);

			return errorDocument.OuterXml;
		}

		public static string CreateDetailsHtml(XmlDocument logEntry)
		{
			StringBuilder html = new StringBuilder();
			XmlElement messageElement = (XmlElement)logEntry.DocumentElement.SelectSingleNode("Error/Message");
			XmlElement detailsHtmlElement = (XmlElement)logEntry.DocumentElement.SelectSingleNode("Error/DetailsHtml");
			XmlElement rootElement = logEntry.DocumentElement;
			// Only the first element under Request is rendered.
			XmlElement requestElement = (XmlElement)rootElement.SelectSingleNode("Request/*");
			XmlElement detailsElement = (XmlElement)rootElement.SelectSingleNode("Error/Details");

			AppendDetailsCaption(html, "Запрос");
			html.Append("<br><br>");
			if (requestElement != null)
				AppendPreformattedXml(html, requestElement);
			html.Append("<br><br>");

			AppendDetailsCaption(html, "Ошибка");
			html.Append("<br>");
			if (messageElement != null)
				html.Append(EncodeHtml(messageElement.InnerText) + "<br>");

			// Ready-made HTML from the entry takes precedence and is appended as is. Otherwise the
			// plain details are shown line by line, or placeholder text is shown when Details is
			// missing too.
			if (detailsHtmlElement != null)
				html.Append(detailsHtmlElement.InnerText);
			else
				AppendPreformattedText(html, detailsElement != null ? detailsElement.InnerText : "<не задан>");

			return html.ToString();
		}

		private static void AppendDetailsCaption(StringBuilder html, string text)
		{
			AppendText(html, text, Styles.Bold);
		}

		private static void AppendPreformattedXml(StringBuilder html, XmlNode element)
		{
			html.Append(XmlToHtmlFormatter.GetElementHtml(element, string.Empty));
		}

		private static void AppendPreformattedText(StringBuilder html, string text)
		{
			if (string.IsNullOrEmpty(text))
				return;

			// Lines are joined with <br>, so "a\nb" becomes a, <br>, b, with no <br> before the
			// first line or after the last.
			StringReader reader = new StringReader(text);
			string line;
			bool isFirstLine = true;
			while ((line = reader.ReadLine()) != null)
			{
				if (isFirstLine)
					isFirstLine = false;
				else
					html.Append("<br>");
				AppendText(html, line);
			}
		}
	}
}
