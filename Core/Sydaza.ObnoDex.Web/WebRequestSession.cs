using System;
using System.Web;
using Sydaza.ObnoDex.Runtime;

namespace Sydaza.ObnoDex.Web
{
	/// <summary>
	/// Сессия данных запроса к сайту: приложение - параметр app адреса (как у точек входа MiddleTier),
	/// пользователь - REMOTE_USER, переданный входным сервером (вход подтверждает он).
	/// </summary>
	public static class WebRequestSession
	{
		public static DataSession Create(HttpContext context)
		{
			string appId = context.Request.QueryString["app"];
			if (string.IsNullOrEmpty(appId))
				throw new Exception("Не задано приложение: параметр app адреса.");
			string user = context.Request.ServerVariables["REMOTE_USER"];
			if (string.IsNullOrEmpty(user) && context.User != null)
				user = context.User.Identity.Name;
			return new DataApplication(appId).CreateSession(user);
		}
	}
}
