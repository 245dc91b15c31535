/*
 * A user record holding an account, a caption and a context name as attributes. Context resolves
 * that name through the session on every read.
 */
namespace ObnoDex.MiddleTier.Administration
{
	public class User : AdministrationItem
	{
		public string WindowsAccount
		{
			get { return GetProperty("account"); }
			set { SetProperty("account", value); }
		}

		public string Caption
		{
			get { return GetProperty("caption"); }
			set { SetProperty("caption", value); }
		}

		/// <summary>
		/// A Context rename rewrites this value on users that held the old name.
		/// </summary>
		public string ContextName
		{
			get { return GetProperty("context"); }
			set { SetProperty("context", value); }
		}

		public Context Context
		{
			get { return Session.FindContextByName(ContextName); }
		}
	}
}
