/*
 * Answers a GET with an HTML fragment built from ClassMemberDefinition.FindMemberDefinitions for
 * the app, class, memberType and memberName in the query string. Each returned file becomes a
 * caption showing the file name, with its full path as the tooltip, followed by a two-column
 * name/value table of its attributes. All text is HTML-encoded through HtmlBuilder.ToHtml.
 */
using System.Text;
using System.Web;
using ObnoDex.Development.Web.ClassHtml;
using ObnoDex.Development.Web.Html;

namespace ObnoDex.Development.Web
{
	/// <summary>
	/// Ответ раскрывателя "Файлы" страницы класса: GET MemberFiles.ashx?app=&amp;class=&amp;memberType=&amp;memberName=
	/// (атрибуты class_name, memberType, memberName ячейки раскрывателя) - фрагмент HTML: по каждому файлу метаданных,
	/// где описан член класса (ClassMemberDefinition.FindMemberDefinitions), имя файла и таблица атрибутов.
	/// </summary>
	public class MemberFilesHandler : IHttpHandler
	{
		/// <summary>
		/// The handler has no fields and keeps no state between requests, so one instance can be
		/// reused.
		/// </summary>
		public bool IsReusable
		{
			get { return true; }
		}

		public void ProcessRequest(HttpContext context)
		{
			HttpRequest request = context.Request;
			StringBuilder html = new StringBuilder();
			foreach (AttributeDefinitionsByFile file in ClassMemberDefinition.FindMemberDefinitions(request.QueryString["app"],
				request.QueryString["class"], request.QueryString["memberType"], request.QueryString["memberName"]))
			{
				Row[] rows = new Row[file.Attributes.Length];
				for (int i = 0; i < rows.Length; i++)
				{
					rows[i] = new Row("<span class=element-name>" + HtmlBuilder.ToHtml(file.Attributes[i].Name) + "</span>",
						"<span class=element-value>" + HtmlBuilder.ToHtml(file.Attributes[i].Value) + "</span>");
				}
				html.AppendFormat("<div class=details-caption title='{0}'>{1}</div><div class=details-body>", HtmlBuilder.ToHtml(file.FilePath), HtmlBuilder.ToHtml(file.File));
				html.Append(Row.GenerateTableOuterHtml(rows, null)).Append("</div>");
			}
			context.Response.ContentType = "text/html";
			context.Response.ContentEncoding = Encoding.UTF8;
			// If no file was returned, html stays empty and a fixed "not described" body is
			// written instead of an empty response.
			context.Response.Write(html.Length > 0 ? html.ToString() : "<div class=details-body>Не описан во включённых файлах метаданных</div>");
		}
	}
}
