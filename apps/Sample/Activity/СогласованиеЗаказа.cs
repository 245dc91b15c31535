using System;
using Sydaza.ObnoDex.Activity;
using Sydaza.ObnoDex.Runtime;

namespace ObnoDex.Sample.Activity
{
	/// <summary>
	/// Согласование заказа: менеджер готовит заявку, оператор её согласует или возвращает.
	/// Процесс - составной шаг; его начинают исполнители с ролью Manager. Имена типов, полей и методов
	/// страницы показывают с пробелами ("ОтправитьНаСогласование" - "Отправить на согласование").
	/// </summary>
	[Serializable]
	[Roles("Manager")]
	public class СогласованиеЗаказа : ActivityState
	{
		[UiInfo]
		public string Номер;

		/// <summary>Заказ заявки: по нему процесс находит страница ObjectActivities.aspx.</summary>
		public DataObject Заказ;

		public override void OnStart()
		{
			Номер = "З-" + ActivityUtils.GetNextRcpActivityNumber(Session.DataSession.Db);
			StartSubStates(new Заявка());
		}

		public override string GetView()
		{
			return "Заявка " + Номер;
		}

		[Serializable]
		[Roles("Manager"), ExpirationPeriod(2)]
		public class Заявка : ActivityState
		{
			[UiEdit, RefClassNames("Sample/Order")]
			public DataObject Заказ;

			[UiEdit]
			public string Комментарий;

			[UiEdit]
			public DateTime Срок;

			[UiMethod("default")]
			public void ОтправитьНаСогласование()
			{
				if (!DataObject.Assigned(Заказ))
					throw new ActivityException("Не выбран заказ.");
				((СогласованиеЗаказа)GetTop()).Заказ = Заказ;
				Next(new Согласование());
			}

			public override string GetView()
			{
				return GetTop().GetView() + ": " + Комментарий;
			}
		}

		[Serializable]
		[Roles("Clerk"), ExpirationPeriod(1)]
		public class Согласование : ActivityState
		{
			[UiEdit]
			public bool Согласовано;

			[UiMethod("default")]
			public void Готово()
			{
				if (!Согласовано)
					throw new ActivityException("Заявка не согласована.");
				Finish();
			}

			[UiMethod]
			public void ВернутьМенеджеру()
			{
				Next(new Заявка());
			}

			/// <summary>Просроченное согласование возвращается в общий список с новым сроком.</summary>
			public override void OnExpired()
			{
				ExpirationDate = DateTime.Now.AddDays(1);
				AssignExecutor(null);
			}
		}
	}
}
