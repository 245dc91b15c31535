using System;
using System.Text;
using System.Web.UI;
using ObnoDex.Development.Web.ClassHtml;
using ObnoDex.Development.Web.ClassHtml.Section;
using Sydaza.ObnoDex.Runtime;

namespace ObnoDex.Development.Web
{
	/// <summary>
	/// Страница класса для разработчика (web/class.aspx?app=&lt;id приложения&gt;&amp;class=&lt;имя класса&gt;):
	/// заголовок и разделы ClassHtmlBuilder. Неизвестный класс - сообщение страницы и ответ 404.
	/// </summary>
	public class ClassPage : Page
	{
		protected string PageTitle;
		protected string BodyHtml;

		protected override void OnLoad(EventArgs e)
		{
			string appId = Request.QueryString["app"];
			string className = Request.QueryString["class"];
			// Find gives null for an unknown class name. The page then answers 404 but still
			// renders the error body.
			MetadataClass cls = new DataApplication(appId, null).Metadata.Classes.Find(className);
			if (cls == null)
			{
				Response.StatusCode = 404;
				PageTitle = "Класс не найден";
			}
			else
			{
				PageTitle = cls.Caption + " - " + cls.Name;
			}
			BodyHtml = GetBodyHtml(appId, className, cls);
			base.OnLoad(e);
		}

		/// <summary>
		/// HTML страницы класса cls (null - класс className не найден); ссылки разделов на страницы
		/// других классов (class.aspx?class=) получают id приложения.
		/// </summary>
		public static string GetBodyHtml(string appId, string className, MetadataClass cls)
		{
			if (cls == null)
			{
				// Both values come from the query string and are HTML-encoded.
				return "<p class=error>Класс \"" + HtmlBuilder.ToHtml(className) + "\" не найден в приложении \""
					+ HtmlBuilder.ToHtml(appId) + "\".</p>";
			}
			ClassHtmlBuilder builder = new ClassHtmlBuilder(cls);
			StringBuilder html = new StringBuilder(builder.GetClassHeaderHtml());
			// The order of this array is the order of the sections on the page.
			foreach (ClassSection section in new ClassSection[]
			{
				builder.AggregationParentsSection, builder.PropertiesSection, builder.AggregationChildrenSection,
				builder.ExternalAssociationsSection, builder.ObjectViewsSection, builder.SqlSelectTemplatesSection,
				builder.SearchFormTemplatesSection, builder.InputEventsSection, builder.MethodsSection, builder.CodeSnippetsSection
			})
			{
				section.GenerateHtml(html);
			}
			// Sections write class links without an app id; this inserts the escaped app id. Only
			// links written exactly as href='class.aspx?class= are rewritten. The ampersand is
			// "&amp;" because it sits inside an HTML attribute.
			return html.Replace("href='class.aspx?class=", "href='class.aspx?app=" + Uri.EscapeDataString(appId) + "&amp;class=").ToString();
		}
	}
}
