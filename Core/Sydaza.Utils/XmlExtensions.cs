/*
 * Exposes XmlUtils and XStrUtils helpers as extension methods on XmlNode and string. Each one
 * passes its arguments straight on, so node.GetAttr(n, d) returns the same as
 * XmlUtils.GetAttr(node, n, d).
 */
using System;
using System.Xml;

namespace Sydaza.Utils
{
	/// <summary>Формы расширений для XmlUtils и XStrUtils.</summary>
	public static class XmlExtensions
	{
		public static string GetAttr(this XmlNode node, string name, string defaultValue)
		{
			return XmlUtils.GetAttr(node, name, defaultValue);
		}

		public static bool GetBoolAttr(this XmlNode node, string name)
		{
			return XmlUtils.GetBoolAttr(node, name);
		}

		public static string NeedAttr(this XmlNode node, string name)
		{
			return XmlUtils.NeedAttr(node, name);
		}

		public static XmlElement AppendElement(this XmlNode node, string name)
		{
			return XmlUtils.AppendElement(node, name);
		}

		public static string GetOwnText(this XmlNode node)
		{
			return XmlUtils.GetOwnText(node);
		}

		/// <summary>
		/// This is the only extension on string here, and it forwards to XStrUtils rather than
		/// XmlUtils.
		/// </summary>
		public static DateTime ToDateTime(this string text, DateTime defaultValue)
		{
			return XStrUtils.ToDateTime(text, defaultValue);
		}
	}
}
