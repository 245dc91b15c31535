/*
 * Serves POSTed XML requests over HTTP. It reads the body, works out the user, application URL and
 * endpoint, passes everything to RequestDispatcher.HandleRequest, and writes the returned string
 * back as UTF-8 XML. The handler keeps no per-request state, so it reports itself reusable.
 */
using System.IO;
using System.Text;
using System.Web;
using System.Xml;

namespace ObnoDex.MiddleTier
{
	/// <summary>
	/// Точка входа сервера приложений в web/web.config: POST на /&lt;точка входа&gt;.ashx?app=&lt;id приложения&gt;
	/// с XML запроса. Пользователь - REMOTE_USER, переданный входным сервером (вход подтверждает он).
	/// </summary>
	public class RequestHttpHandler : IHttpHandler
	{
		public bool IsReusable
		{
			get { return true; }
		}

		public void ProcessRequest(HttpContext context)
		{
			HttpRequest request = context.Request;
			XmlDocument requestDoc = new XmlDocument();
			try
			{
				requestDoc.Load(request.InputStream);
			}
			catch (XmlException)
			{
				// A body that is not well-formed XML is replaced by an empty document, so the
				// request still reaches the dispatcher and its error reply.
				requestDoc = new XmlDocument();
			}
			string user = request.ServerVariables["REMOTE_USER"];
			if (string.IsNullOrEmpty(user))
				user = context.User != null ? context.User.Identity.Name : null;
			string appUrl = request.Url.GetLeftPart(System.UriPartial.Authority) + request.ApplicationPath;
			// "/app/ObjectData.ashx" yields "ObjectData". An unknown file name makes the
			// dictionary indexer throw before dispatch.
			MethodHandlerInfo[] handlers = RequestDispatcher.Endpoints[Path.GetFileNameWithoutExtension(request.FilePath)];
			string response = RequestDispatcher.HandleRequest(request.QueryString["app"], appUrl, user, request.UserHostAddress, requestDoc, handlers);
			context.Response.ContentType = "text/xml";
			context.Response.ContentEncoding = Encoding.UTF8;
			context.Response.Write(response);
		}
	}
}
