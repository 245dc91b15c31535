using Sydaza.ObnoDex.Runtime;

namespace Sydaza.ObnoDex.Web
{
	/// <summary>Веб-сервис ObnoDex: Session - сессия данных пользователя запроса (WebRequestSession), закрывается с сервисом.</summary>
	public class WebService : System.Web.Services.WebService
	{
		private DataSession FSession;

		public new DataSession Session
		{
			get { return FSession ?? (FSession = WebRequestSession.Create(Context)); }
		}

		protected override void Dispose(bool disposing)
		{
			if (disposing && FSession != null)
			{
				FSession.Dispose();
				FSession = null;
			}
			base.Dispose(disposing);
		}
	}
}
