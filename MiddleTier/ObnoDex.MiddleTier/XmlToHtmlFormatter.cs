/*
 * Serializes an XML node with indentation and renders it as HTML lines joined by <br>. Each line
 * gets the caller's indent and is HTML-escaped.
 */
using System.Text;
using System.Xml;

namespace ObnoDex.MiddleTier
{
	/// <summary>XML-узел в виде HTML: по элементу на строку, с отступами.</summary>
	public static class XmlToHtmlFormatter
	{
		public static string GetElementHtml(XmlNode node, string indent)
		{
			StringBuilder xml = new StringBuilder();
			XmlWriterSettings settings = new XmlWriterSettings { Indent = true, OmitXmlDeclaration = true, ConformanceLevel = ConformanceLevel.Fragment };
			using (XmlWriter writer = XmlWriter.Create(xml, settings))
				node.WriteTo(writer);
			StringBuilder html = new StringBuilder();
			// Splitting on "\n" and trimming "\r" handles both line-break styles the writer can
			// produce.
			foreach (string line in xml.ToString().Split('\n'))
			{
				if (html.Length > 0)
					html.Append("<br>");
				// Pairs of spaces become "&nbsp; " so the browser keeps the indentation. For
				// example, four spaces become "&nbsp; &nbsp; ".
				html.Append(HtmlFormatter.EncodeHtml(indent + line.TrimEnd('\r')).Replace("  ", "&nbsp; "));
			}
			return html.ToString();
		}
	}
}
