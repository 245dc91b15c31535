/*
 * Exposes the session's current user to scripts through COM. The user is captured once, when the
 * object is constructed. Each property returns an empty string when the session had no current
 * user.
 */
using System.Runtime.InteropServices;
using Sydaza.ObnoDex.Runtime;

namespace ObnoDex.MiddleTier
{
	/// <summary>
	/// Текущий пользователь для скриптов (CurrentUser): учётная запись, имя и рабочее место.
	/// </summary>
	[ComVisible(true)]
	public class ScriptRuntimeCurrentUser
	{
		private readonly ApplicationUser FUser;

		public ScriptRuntimeCurrentUser(DataSession session)
		{
			FUser = session.CurrentUser;
		}

		public string Account
		{
			get { return FUser == null ? string.Empty : FUser.Account; }
		}

		public string Caption
		{
			get { return FUser == null ? string.Empty : FUser.Caption; }
		}

		public string ContextName
		{
			get { return FUser == null ? string.Empty : FUser.ContextName; }
		}
	}
}
