/*
 * Holds one generated wrapper class together with the abstract type it implements and the class
 * name bound by ObnoDexClassAttribute. It also holds a compiled factory delegate. The constructor
 * emits a DynamicMethod that calls the concrete type's (session, data) constructor, so
 * CreateInstance builds instances without reflection on each call.
 */
using System;
using System.Reflection;
using System.Reflection.Emit;

namespace Sydaza.ObnoDex.Wrappers
{
	public class Wrapper<SessionType, DataType> where SessionType : ObnoDexSession
	{
		//
		// public members
		//
		public readonly Type AbstractType;
		public readonly Type ConcreteType;
		public readonly string ClassName;
		public readonly CreateInstanceDelegate CreateInstance;

		public Wrapper(Type abstractType, Type concreteType)
		{
			AbstractType = abstractType;
			ConcreteType = concreteType;
			ClassName = ObnoDexClassAttribute.GetName(abstractType);

			// создать делегат на создание экземпляра
			DynamicMethod dynamicMethod = new DynamicMethod(concreteType.FullName + "_CreateInstance_",
				CreateInstanceReturnType, CreateInstanceParameterTypes);
			ILGenerator il = dynamicMethod.GetILGenerator();
			il.Emit(OpCodes.Ldarg_0);
			il.Emit(OpCodes.Ldarg_1);
			// Requires a public constructor with exactly (SessionType, DataType) parameters, which
			// ConcreteTypeBuilder emits when built with the same type arguments.
			il.Emit(OpCodes.Newobj, ConcreteType.GetConstructor(CreateInstanceParameterTypes));
			il.Emit(OpCodes.Ret);
			CreateInstance = (CreateInstanceDelegate)dynamicMethod.CreateDelegate(typeof(CreateInstanceDelegate));
		}
		public bool BoundToObnoDexClass
		{
			get { return (!string.IsNullOrEmpty(ClassName)); }
		}


		public bool SupportsClassName(string className)
		{
			// A wrapper with no bound name accepts every class name; otherwise the names must
			// match exactly, e.g. ClassName "Order" accepts "Order" but not "order".
			return (string.IsNullOrEmpty(ClassName) || ClassName == className);
		}


		//
		// @section: Public delegates
		//
		#region public delegate IObnoDexObject CreateInstanceDelegate(SessionType, DataType);
		public delegate IObnoDexObject CreateInstanceDelegate(SessionType session, DataType data);
		#endregion


		//
		// @section: Private fields and properties
		//
		#region private static readonly Type CreateInstanceReturnType = typeof(IObnoDexObject);
		private static readonly Type CreateInstanceReturnType = typeof(IObnoDexObject);
		#endregion

		#region private static readonly Type[] CreateInstanceParameterTypes = new Type[] { typeof(SessionType), typeof(DataType) };
		/// <summary>
		/// Static, so one array is shared by every Wrapper with the same type arguments.
		/// </summary>
		private static readonly Type[] CreateInstanceParameterTypes = new Type[] { typeof(SessionType), typeof(DataType) };
		#endregion
	}
}
