using System;
using System.Web.UI.WebControls;
using System.Reflection;
using System.Collections;

using Sydaza.ObnoDex.Runtime;
using Sydaza.ObnoDex.ServerUI;

namespace Sydaza.ObnoDex.Activity
{
	/// <summary>
    /// Класс представляет механизм связи между данными и элементом управления - редактором 
    /// </summary>
	public class EditorBinder
	{
        /// <summary>
        /// Инициализирует новый экземпляр класса EditorBinder с помощью указанных параметров.  
        /// </summary>
        /// <param name="controlId">Назначаемый идентификатор для элемента управления.</param>
        /// <param name="control">Элемент управления(редактор).</param>
        /// <param name="controlFieldOrPropertyName">Имя свойства или поля в элементе управления, в которое будут записываться данные.</param>
        /// <param name="obj">Объект, содержащий данные.</param>
        /// <param name="memberInfo">Метаданные, описывающие свойство или поле объекта, содержащие данные.</param>
        public EditorBinder(string controlId, WebControl control, string controlFieldOrPropertyName, object obj, MemberInfo memberInfo) 
		{
			Control = control;
			// Overwrites any ID the control already had.
			Control.ID = controlId;
		
			// A public instance field is looked up first and a property only if there is no such
			// field. When neither exists, construction fails.
			FieldInfo controlMemberInfo = Control.GetType().GetField(controlFieldOrPropertyName, BindingFlags.Instance | BindingFlags.Public);
			if (controlMemberInfo != null) ControlMemberInfo = controlMemberInfo;
			else 
			{
				PropertyInfo property = Control.GetType().GetProperty(controlFieldOrPropertyName, BindingFlags.Instance | BindingFlags.Public);
				if (property != null) ControlMemberInfo = property;
				else throw new ActivityException(String.Format("Не найдено свойство {0} элемента управления.", controlFieldOrPropertyName));
			}
		
			this.Object = obj;
			ObjectMemberInfo = memberInfo;
		}
		/// <summary>
		/// Записывает данные в редактор.
		/// </summary>
		public void DataToControl()
		{
			// Copies from the data member to the control member. ControlToData is the reverse
			// direction.
			object val = ActivityUtils.GetMemberValue(ObjectMemberInfo, Object);
			ActivityUtils.SetMemberValue(ControlMemberInfo, Control, val);
		}
        /// <summary>
		/// Записывает данные из редактора.
		/// </summary>
		public void ControlToData()
		{
			object val = ActivityUtils.GetMemberValue(ControlMemberInfo, Control);
			ActivityUtils.SetMemberValue(ObjectMemberInfo, Object, val);
		}
		/// <summary>
        /// Создаёт связь с редактором, подходящим для типа данных.
        /// </summary>
        /// <param name="id">Назначаемый идентификатор для элемента управления.</param>
        /// <param name="obj">Объект, содержащий данные.</param>
        /// <param name="memberInfo">Метаданные, описывающие свойство или поле объекта, содержащие данные.</param>
        /// <param name="session">Сеанс, в контексте которого выполняется запрос.</param>
        public static EditorBinder CreateBinder(string id, object obj, MemberInfo memberInfo, ActivitySession session)
		{
			// The editor is chosen by the member's value type. Any type not listed falls through
			// to the exception.
			Type type = ActivityUtils.GetMemberValueType(memberInfo);
		
			// Every numeric type is edited as text through the Text property, and so are String
			// and Char.
			if (type == typeof(SByte) || type == typeof(Byte) || type == typeof(Int16) || type == typeof(UInt16) || type == typeof(Int32) || type == typeof(UInt32) || 
				type == typeof(Int64) || type == typeof(UInt64) || type == typeof(Single) || type == typeof(Double) || type == typeof(Decimal))

				return new EditorBinder(id, new TextBox(), "Text", obj, memberInfo);

			else if (type == typeof(String) || type == typeof(Char))
				return new EditorBinder(id, new TextBox(), "Text", obj, memberInfo);

			else if (type == typeof(Boolean))
				return new EditorBinder(id, new CheckBox(), "Checked", obj, memberInfo);
  
			else if (type == typeof(DateTime))
				return new EditorBinder(id, new DateTimeBox(), "Value", obj, memberInfo);

			else if (typeof(DataObject).IsAssignableFrom(type))
			{
				ArrayList refClassNames = new ArrayList();
				// Class names from every RefClassNamesAttribute on the member are merged in
				// declaration order. With no attribute, ClassNames becomes an empty string.
				object[] attrs = memberInfo.GetCustomAttributes(typeof(RefClassNamesAttribute), false);
				foreach (RefClassNamesAttribute attr in attrs)
					refClassNames.AddRange(attr.ClassNames);

				string[] names = new string[refClassNames.Count];
				refClassNames.CopyTo(names);
			
				DataObjectBox box = new DataObjectBox();
				box.ClassNames = String.Join(",", names);
				return new EditorBinder(id, box, "Value", obj, memberInfo);
			}

			else
				throw new ActivityException(String.Format("Для типа {0} нет редактора.", ActivityUtils.GetMemberValueType(memberInfo).ToString()));
		}

        /// <summary>
        /// Элемент управления(редактор).  
        /// </summary>
		public readonly WebControl Control;

        /// <summary>
        /// Метаданные, описывающие свойство или поле элемента управления, в которое будут записываться данные
        /// </summary>
        public readonly MemberInfo ControlMemberInfo;

        /// <summary>
        /// Объект, содержащий данные
        /// </summary>
        public readonly object Object;

        /// <summary>
        /// Метаданные, описывающие свойство или поле объекта, содержащие данные.
        /// </summary>
		public readonly MemberInfo ObjectMemberInfo;
	}
}
