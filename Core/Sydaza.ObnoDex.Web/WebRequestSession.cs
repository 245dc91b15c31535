using System.Web;
using System.Web.Configuration;
using Sydaza.ObnoDex.Runtime;

namespace Sydaza.ObnoDex.Web
{
	/// <summary>
	/// Сессия данных запроса к сайту (WebPage, WebService): приложение - параметр app адреса (как у точек входа
	/// MiddleTier), без него - appSetting ObnoDexApplication; пользователь - REMOTE_USER, переданный входным
	/// сервером (вход подтверждает он).
	/// </summary>
	public static class WebRequestSession
	{
		public static DataSession Create(HttpContext context)
		{
			string appId = context.Request.QueryString["app"];
			if (string.IsNullOrEmpty(appId))
				appId = WebConfigurationManager.AppSettings["ObnoDexApplication"];
			string user = context.Request.ServerVariables["REMOTE_USER"];
			if (string.IsNullOrEmpty(user))
				user = context.User != null ? context.User.Identity.Name : "";
			return new DataApplication(appId).CreateSession(user);
		}
	}
}
