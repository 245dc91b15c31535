using System;
using System.Web.Configuration;
using System.Web.UI;
using Sydaza.ObnoDex.Runtime;

namespace Sydaza.ObnoDex.Web
{
	/// <summary>
	/// Страница сайта ObnoDex: Session - сессия данных приложения из appSetting ObnoDexApplication
	/// от имени пользователя, которого передал входной сервер (REMOTE_USER). Сессия живёт до конца
	/// OnUnload страницы: наследники сохраняют изменения в своём OnUnload до base.OnUnload.
	/// </summary>
	public class WebPage : Page
	{
		private DataSession FSession;

		public new DataSession Session
		{
			get
			{
				if (FSession == null)
				{
					string user = Request.ServerVariables["REMOTE_USER"];
					if (string.IsNullOrEmpty(user))
						user = User != null ? User.Identity.Name : "";
					FSession = new DataApplication(WebConfigurationManager.AppSettings["ObnoDexApplication"]).CreateSession(user);
				}
				return FSession;
			}
		}

		protected override void OnUnload(EventArgs e)
		{
			base.OnUnload(e);
			if (FSession != null)
				FSession.Dispose();
			FSession = null;
		}
	}
}
