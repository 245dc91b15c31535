using System;
using System.Web.UI;
using Sydaza.ObnoDex.Runtime;

namespace Sydaza.ObnoDex.Web
{
	/// <summary>
	/// Страница сайта ObnoDex: Session - сессия данных приложения и пользователя запроса (WebRequestSession).
	/// Сессия живёт до конца OnUnload страницы: наследники сохраняют изменения в своём OnUnload до base.OnUnload.
	/// </summary>
	public class WebPage : Page
	{
		private DataSession FSession;

		public new DataSession Session
		{
			get { return FSession ?? (FSession = WebRequestSession.Create(Context)); }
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
