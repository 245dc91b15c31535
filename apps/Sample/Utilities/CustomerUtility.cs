/*
 * Adds numbered customers within a single session and commit. It then logs how many were added and
 * how many customers exist.
 */
using Sydaza.ObnoDex.Runtime;
using Sydaza.ObnoDex.Utility;
using Sydaza.ObnoDex.Utility.Log;

namespace Sample.Utilities
{
	/// <summary>Утилиты клиентов примера.</summary>
	public class CustomerUtility : UtilityClass
	{
		public CustomerUtility(DataApplication application, UtilityLog log, string context)
			: base(application, log, context)
		{
		}

		/// <summary>Добавляет count клиентов с наименованиями "name 1" ... "name count".</summary>
		public void AddCustomers(string name, int count)
		{
			using (DataSession session = Application.CreateSession())
			{
				for (int i = 1; i <= count; i++)
					session["Sample/Customer"].AddNew().SetString("Name", name + " " + i);
				// Commit runs before the log line, so the Query("") count includes the new
				// customers. With count 0 the loop adds nothing and only the total is reported.
				session.Commit();
				Log.Append(EventKind.Information, string.Format("Добавлено клиентов: {0}, всего клиентов: {1}", count, session["Sample/Customer"].Query("").Count));
			}
		}
	}
}
