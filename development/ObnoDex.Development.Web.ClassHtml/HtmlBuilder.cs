/*
 * Static helpers for table cell text; empty or null input becomes a non-breaking space so the cell
 * still renders.
 */
using System;

namespace ObnoDex.Development.Web.ClassHtml
{
    public class HtmlBuilder
    {
        public static String Td(String s)
        {
            return String.IsNullOrEmpty(s) ? "&nbsp;" : s;
        }

        public static string ToHtml(string text)
        {
            if (String.IsNullOrEmpty(text))
            {
                return "&nbsp;";
            }
            // & is replaced first, so the entities added next are not escaped again; for example,
            // "a<b" becomes "a&lt;b".
            return text.
                Replace("&", "&amp;").
                Replace("<", "&lt;").
                Replace(">", "&gt;");
        }
    }
}
