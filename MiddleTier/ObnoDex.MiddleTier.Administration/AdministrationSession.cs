/*
 * Loads five administration lists from XML files in the application's Meta folder and writes them
 * back together. Each list is an AdministrationList bound to this session, its file and its
 * element name. Callers edit through the IAdministrationList views. Commit saves every list and
 * reloads the application only when at least one list reported a change.
 */
using System.Collections.Generic;
using System.IO;
using Sydaza.ObnoDex.Runtime;

namespace ObnoDex.MiddleTier.Administration
{
	/// <summary>
	/// Администрирование приложения: списки пользователей (Meta/users.xml), рабочих мест (Meta/contexts.xml),
	/// ролей (Meta/roles.xml), политик (Meta/policies.xml) и запретов (Meta/denies.xml). Изменения пишутся
	/// в файлы при Commit, после чего приложение перечитывает настройки.
	/// </summary>
	public class AdministrationSession
	{
		private readonly DataApplication FApplication;
		private readonly AdministrationList<User> FUsers;
		private readonly AdministrationList<Context> FContexts;
		private readonly AdministrationList<SecurityRole> FRoles;
		private readonly AdministrationList<SecurityPolicy> FPolicies;
		private readonly AdministrationList<SecurityDeny> FDenies;

		public AdministrationSession(DataApplication application)
		{
			FApplication = application;
			// The folder comes from the RootFolder setting, so all five files sit side by side
			// under RootFolder/Meta.
			string metaFolder = Path.Combine(application.Settings.RootFolder, "Meta");
			FUsers = new AdministrationList<User>(this, Path.Combine(metaFolder, "users.xml"), "user");
			FContexts = new AdministrationList<Context>(this, Path.Combine(metaFolder, "contexts.xml"), "context");
			FRoles = new AdministrationList<SecurityRole>(this, Path.Combine(metaFolder, "roles.xml"), "role");
			FPolicies = new AdministrationList<SecurityPolicy>(this, Path.Combine(metaFolder, "policies.xml"), "policy");
			FDenies = new AdministrationList<SecurityDeny>(this, Path.Combine(metaFolder, "denies.xml"), "deny");
		}

		public IEnumerable<User> Users
		{
			get { return FUsers.Items; }
		}

		public IAdministrationList UserList
		{
			get { return FUsers; }
		}

		public IAdministrationList ContextList
		{
			get { return FContexts; }
		}

		public IAdministrationList RoleList
		{
			get { return FRoles; }
		}

		public IAdministrationList PolicyList
		{
			get { return FPolicies; }
		}

		public IAdministrationList DenyList
		{
			get { return FDenies; }
		}

		public Context FindContextByName(string name)
		{
			// Looks a context up by its "name" value. What comes back when nothing matches is
			// decided by AdministrationList.Find.
			return FContexts.Find("name", name);
		}

		/// <summary>Сохраняет изменённые списки и перечитывает настройки приложения.</summary>
		public void Commit()
		{
			bool modified = false;
			// Modified is read before each list's own Commit, and every list is committed even
			// when earlier ones were unchanged. A single Reload then follows for the whole batch.
			foreach (MetaXml list in new MetaXml[] { FUsers, FContexts, FRoles, FPolicies, FDenies })
			{
				modified |= list.Modified;
				list.Commit();
			}
			if (modified)
				FApplication.Reload();
		}
	}
}
