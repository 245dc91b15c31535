using System;
using Sydaza.ObnoDex.Activity;
using Sydaza.ObnoDex.Runtime;

namespace ObnoDex.Sample.Activity
{
	/// <summary>
	/// Согласование заказа: менеджер готовит заявку, оператор её согласует или возвращает.
	/// Процесс - составной шаг; его начинают пользователи с ролью Manager.
	/// </summary>
	[Serializable]
	[Roles("Manager")]
	public class OrderApproval : ActivityState
	{
		[UiInfo]
		public string Number;

		/// <summary>Заказ заявки: по нему процесс находит страница ObjectActivities.aspx.</summary>
		public DataObject Order;

		public override void OnStart()
		{
			Number = "З-" + ActivityUtils.GetNextRcpActivityNumber(Session.DataSession.Db);
			StartSubStates(new Request());
		}

		public override string GetView()
		{
			return "Заявка " + Number;
		}

		[Serializable]
		[Roles("Manager"), ExpirationPeriod(2)]
		public class Request : ActivityState
		{
			[UiEdit, RefClassNames("Sample/Order")]
			public DataObject Order;

			[UiEdit]
			public string Comment;

			[UiEdit]
			public DateTime Due;

			[UiMethod("default")]
			public void SendForApproval()
			{
				if (!DataObject.Assigned(Order))
					throw new ActivityException("Не выбран заказ.");
				((OrderApproval)GetTop()).Order = Order;
				Next(new Approval());
			}

			public override string GetView()
			{
				return ((OrderApproval)GetTop()).GetView() + ": " + Comment;
			}
		}

		[Serializable]
		[Roles("Clerk"), ExpirationPeriod(1)]
		public class Approval : ActivityState
		{
			[UiEdit]
			public bool Approved;

			[UiMethod("default")]
			public void Done()
			{
				if (!Approved)
					throw new ActivityException("Заявка не согласована.");
				Finish();
			}

			[UiMethod]
			public void ReturnToManager()
			{
				Next(new Request());
			}

			public override void OnExpired()
			{
				ExpirationDate = DateTime.Now.AddDays(1);
				AssignExecutor(null);
			}
		}
	}
}
