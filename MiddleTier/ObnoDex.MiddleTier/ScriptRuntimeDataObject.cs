/*
 * Lets a script read and assign a data object's properties by name through late binding. Every
 * call, whether a read or a write, ends in InvokeMember. There, the name is resolved against the
 * object's class. Writes unwrap script wrappers, and reads wrap linked objects in new
 * ScriptRuntimeDataObject instances, so scripts can follow links further by name.
 */
using System;
using System.Globalization;
using System.Reflection;
using System.Runtime.InteropServices;
using Sydaza.ObnoDex.Runtime;

namespace ObnoDex.MiddleTier
{
	/// <summary>
	/// Объект данных для скриптов (ThisObject): свойства класса читаются и пишутся по имени
	/// (ThisObject.Name = ...), ссылка даёт связанный объект. Имена разрешаются через IReflect,
	/// как IDispatch делает это для COM.
	/// </summary>
	[ComVisible(true)]
	public class ScriptRuntimeDataObject : IReflect
	{
		private readonly DataObject FObject;

		public ScriptRuntimeDataObject(DataObject obj)
		{
			FObject = obj;
		}

		public object InvokeMember(string name, BindingFlags invokeAttr, Binder binder, object target, object[] args,
			ParameterModifier[] modifiers, CultureInfo culture, string[] namedParameters)
		{
			// The property is resolved first, for reads and writes alike. The member name from the
			// script is the property name in the class.
			DataProperty property = FObject[FObject.Class.AllProperties.Need(name)];
			// A COM property put arrives as either SetProperty or PutDispProperty. Any other flag
			// combination is treated as a read.
			if ((invokeAttr & (BindingFlags.SetProperty | BindingFlags.PutDispProperty)) != 0)
			{
				// In a property put, the new value is the last argument, after any index
				// arguments.
				object value = args[args.Length - 1];
				// Assigning a wrapper stores the underlying DataObject, so links set from script
				// hold real data objects.
				property.UntypedValue = value is ScriptRuntimeDataObject ? ((ScriptRuntimeDataObject)value).FObject : value;
				return null;
			}
			object result = property.UntypedValue;
			DataObject link = result as DataObject;
			// A plain value is returned as is. An assigned link is wrapped in a new object on
			// every read. An unassigned link becomes null for the script.
			return link == null ? result : DataObject.Assigned(link) ? new ScriptRuntimeDataObject(link) : null;
		}

		public Type UnderlyingSystemType
		{
			get { return GetType(); }
		}

		/// <summary>
		/// The reflection lookups report no members, so name resolution is left entirely to
		/// InvokeMember.
		/// </summary>
		public FieldInfo GetField(string name, BindingFlags bindingAttr) { return null; }
		public FieldInfo[] GetFields(BindingFlags bindingAttr) { return new FieldInfo[0]; }
		public MemberInfo[] GetMember(string name, BindingFlags bindingAttr) { return new MemberInfo[0]; }
		public MemberInfo[] GetMembers(BindingFlags bindingAttr) { return new MemberInfo[0]; }
		public MethodInfo GetMethod(string name, BindingFlags bindingAttr) { return null; }
		public MethodInfo GetMethod(string name, BindingFlags bindingAttr, Binder binder, Type[] types, ParameterModifier[] modifiers) { return null; }
		public MethodInfo[] GetMethods(BindingFlags bindingAttr) { return new MethodInfo[0]; }
		public PropertyInfo GetProperty(string name, BindingFlags bindingAttr) { return null; }
		public PropertyInfo GetProperty(string name, BindingFlags bindingAttr, Binder binder, Type returnType, Type[] types, ParameterModifier[] modifiers) { return null; }
		public PropertyInfo[] GetProperties(BindingFlags bindingAttr) { return new PropertyInfo[0]; }
	}
}
