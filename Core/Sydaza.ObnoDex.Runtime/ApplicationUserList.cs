/*
 * Indexes the user elements of the settings node by account, ignoring case.
 */
using System;
using System.Collections.Generic;
using System.Xml;

namespace Sydaza.ObnoDex.Runtime
{
	/// <summary>Пользователи приложения (Meta/users.xml, корень users).</summary>
	public class ApplicationUserList
	{
		private readonly Dictionary<string, ApplicationUser> FUsers = new Dictionary<string, ApplicationUser>(StringComparer.OrdinalIgnoreCase);

		internal ApplicationUserList(XmlNode settingsNode)
		{
			foreach (XmlNode node in settingsNode.SelectNodes("user"))
			{
				ApplicationUser user = new ApplicationUser(node);
				// A later user with the same account replaces an earlier one; for example, Admin
				// followed by admin keeps the second.
				FUsers[user.Account] = user;
			}
		}

		/// <summary>Пользователь по учётной записи (без учёта регистра) или null.</summary>
		public ApplicationUser FindByAccount(string account)
		{
			ApplicationUser user;
			// A null account returns null instead of reaching the dictionary, which would throw.
			return account != null && FUsers.TryGetValue(account, out user) ? user : null;
		}
	}
}
