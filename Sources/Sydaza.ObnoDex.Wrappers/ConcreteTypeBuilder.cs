/*
 * Generates a concrete class at run time for an abstract class or interface of wrapper objects,
 * and returns its Type. CreateConcreteType defines the class in one shared dynamic module under a
 * lock. It adds private session and data fields, which a two-argument constructor sets. It then
 * emits overrides for Equals and ToString, the IObnoDexObject members, ToString(viewName) and
 * every abstract property accessor. These bodies forward to methods of the helper type given to
 * the constructor, passing the instance and, where needed, a name or a value. Each property is
 * handled by the first matching entry of PropertyEmitters.
 */
using System;
using System.Reflection;
using System.Reflection.Emit;

namespace Sydaza.ObnoDex.Wrappers
{
	public class ConcreteTypeBuilder
	{
		//
		// constructors
		//
		public ConcreteTypeBuilder(Type objectInterfaceType, Type sessionType, Type dataType, Type helper)
		{
			ObjectInterfaceType = objectInterfaceType;
			SessionType = sessionType;
			DataType = dataType;

			// Resolved here because the generated class implements ObjectInterfaceType and must
			// supply this getter; GetGetMethod(true) also finds a non-public getter.
			ObjectInterfaceDataGetter = objectInterfaceType.GetProperty("Data").GetGetMethod(true);

			// Helper methods are looked up by public name, so the helper type must declare each
			// name without overloads, since GetMethod(name) throws on an ambiguous match; the
			// emitted bodies pass the wrapper instance as the first argument.
			HelperGetIsNullMethod = helper.GetMethod("GetIsNull");
			HelperGetDeletedMethod = helper.GetMethod("GetDeleted");
			HelperGetIdMethod = helper.GetMethod("GetId");
			HelperGetClassNameMethod = helper.GetMethod("GetClassName");
			HelperDeleteMethod = helper.GetMethod("Delete");
			HelperToStringMethod = helper.GetMethod("GetToString");
			HelperToStringWithViewNameMethod = helper.GetMethod("GetToStringWithViewName");

			// Order matters: NeedEmitterFor takes the first emitter whose CanEmit accepts a
			// property, so view and IsNull/PresentInMetadata bindings are tested before the value,
			// link, enum and child-list emitters, and a throwing CanEmit also ends the search.
			PropertyEmitters = new PropertyEmitter[] {
				// object's view
				new ObjectViewPresentInMetadataEmitter(helper),
				new ObjectViewEmitter(helper),

				// values
				new PropertyIsNullEmitter(helper),
				new PropertyPresentInMetadataEmitter(helper),
				new DataPropertyEmitter(typeof(string), helper, "String"),
				new DataPropertyEmitter(typeof(int?), helper, "NullableInt"),
				new DataPropertyEmitter(typeof(double?), helper, "NullableDouble"),
				new DataPropertyEmitter(typeof(decimal?), helper, "NullableDecimal"),
				new DataPropertyEmitter(typeof(bool?), helper, "NullableBoolean"),
				new DataPropertyEmitter(typeof(DateTime?), helper, "NullableDateTime"),
				new DataPropertyEmitter(typeof(byte[]), helper, "Binary"),

				// references
				new LinkPropertyEmitter(helper),
				new EnumPropertyEmitter(helper),

				// child collections
				new ChildListPropertyEmitter(helper),
			};
		}


		//
		// public members
		//
		public static readonly ObnoDexObjectClassOrInterfaceMetadata IObnoDexObjectMetadata =
			new ObnoDexObjectClassOrInterfaceMetadata(typeof(IObnoDexObject));


		/// <summary>
		/// Two member sets are kept: this one, from the ObnoDexObject class, is used when the
		/// generated class derives from it, and the IObnoDexObject set above is used for other base
		/// classes; CreateConcreteType picks one per type.
		/// </summary>
		public static readonly ObnoDexObjectClassOrInterfaceMetadata ObnoDexObjectMetadata =
			new ObnoDexObjectClassOrInterfaceMetadata(typeof(ObnoDexObject));


		/// <summary>
		/// Resolves by name the accessors and methods that OverrideIObnoDexObjectMethods and
		/// OverrideToStringWithViewNameMethod override, so the given type must have every one of
		/// these properties.
		/// </summary>
		public class ObnoDexObjectClassOrInterfaceMetadata
		{
			public readonly MethodInfo SessionGetter;
			public readonly MethodInfo IsNullGetter;
			public readonly MethodInfo DeletedGetter;
			public readonly MethodInfo IdGetter;
			public readonly MethodInfo ClassNameGetter;
			public readonly MethodInfo ToStringWithViewNameMethod;
			public readonly MethodInfo DeleteMethod;

			public ObnoDexObjectClassOrInterfaceMetadata(Type type)
			{
				SessionGetter = type.GetProperty("Session").GetGetMethod(true);
				IsNullGetter = type.GetProperty("IsNull").GetGetMethod(true);
				DeletedGetter = type.GetProperty("Deleted").GetGetMethod(true);
				IdGetter = type.GetProperty("Id").GetGetMethod(true);
				ClassNameGetter = type.GetProperty("ClassName").GetGetMethod(true);
				// Matched by its string parameter so it is not confused with the parameterless
				// object.ToString, which OverrideObjectMethods handles separately.
				ToStringWithViewNameMethod = type.GetMethod("ToString", new Type[] { typeof(string) });
				DeleteMethod = type.GetMethod("Delete");
			}
		}


		public Type CreateConcreteType(Type abstractType)
		{
			// FSync is static, so every builder, whatever its type arguments, shares one lock
			// around the shared module and the name counter.
			lock (FSync)
			{
				// The dynamic assembly is created on the first call and reused for every later
				// type; AssemblyBuilderAccess.Run keeps it in memory only.
				if (GeneratedTypesAssembly == null)
				{
					// create GeneratedTypesAssembly 
					AssemblyName name = new AssemblyName("GeneratedObnoDexObjects");
					GeneratedTypesAssembly = AppDomain.CurrentDomain.DefineDynamicAssembly(name, AssemblyBuilderAccess.Run);
					GeneratedTypesModule = GeneratedTypesAssembly.DefineDynamicModule(name.Name);
				}

				// An interface has no base class to extend, so ObnoDexObject becomes the parent; a
				// class is extended directly and need not derive from ObnoDexObject.
				Type parent = abstractType.IsInterface ? typeof(ObnoDexObject) : abstractType;
				bool parentIsObnoDexObject = typeof(ObnoDexObject).IsAssignableFrom(parent);

				// ObjectInterfaceType is always implemented so the Data getter override has a
				// declaration to attach to; an abstract interface is added as well so its
				// properties can be implemented.
				Type[] interfaces = abstractType.IsInterface ?
					new Type[] { ObjectInterfaceType, abstractType } :
					new Type[] { ObjectInterfaceType };

				// define new type
				GeneratedTypesCount++;
				// The counter is incremented before use, which keeps names unique within the
				// module: the first generated type is e.g. "Shop.IOrder_Generated_2", and the next
				// call gives suffix 3 even for the same abstract type.
				TypeBuilder concreteType = GeneratedTypesModule.DefineType(abstractType.FullName + "_Generated_" + GeneratedTypesCount,
					TypeAttributes.Public, parent, interfaces);

				// define session & data fields
				FieldBuilder sessionField = concreteType.DefineField("_Session", SessionType, FieldAttributes.Private | FieldAttributes.InitOnly);
				// Both fields are InitOnly, so only the constructor from DefineConstructor writes
				// them; the getters emitted later read them.
				FieldBuilder dataField = concreteType.DefineField("_Data", DataType, FieldAttributes.Private | FieldAttributes.InitOnly);

				// override constructor
				DefineConstructor(parent, concreteType, sessionField, dataField);

				// override Equals, ToString, Data, Session, IsNull, Deleted, Id, ClassName, Delete
				OverrideObjectMethods(concreteType);

				// For an interface the parent is ObnoDexObject, so its class members are
				// overridden; a class outside that hierarchy gets the IObnoDexObject interface
				// members implemented instead.
				ObnoDexObjectClassOrInterfaceMetadata objectMetadata = parentIsObnoDexObject ? ObnoDexObjectMetadata : IObnoDexObjectMetadata;
				OverrideIObnoDexObjectMethods(concreteType, sessionField, dataField, objectMetadata);

				OverrideToStringWithViewNameMethod(concreteType, objectMetadata);

				// Covers properties of the abstract type itself; for an interface this reaches
				// only its own declared members.
				OverrideDataProperties(abstractType, concreteType, sessionField, dataField);

				// GetProperties on an interface does not return properties inherited from base
				// interfaces, so these are covered separately.
				if (abstractType.IsInterface)
					OverrideInterfaces(concreteType, sessionField, dataField, abstractType);

				// CreateType bakes the type; no members can be added after this.
				return concreteType.CreateType();
			}
		}


		private void OverrideInterfaces(TypeBuilder concreteType, FieldInfo sessionField, FieldInfo dataField, Type abstractType)
		{
			// GetInterfaces returns every inherited interface, direct or indirect, so one pass
			// reaches the whole hierarchy.
			Type[] baseInterfaces = abstractType.GetInterfaces();
			if (baseInterfaces == null)
				return;

			foreach (Type baseInterface in baseInterfaces)
			{
				// IObnoDexObject is skipped because its members are already overridden; interfaces
				// outside the IObnoDexObject hierarchy get no implementation here.
				if (baseInterface == typeof(IObnoDexObject) || !typeof(IObnoDexObject).IsAssignableFrom(baseInterface))
					continue;

				OverrideDataProperties(baseInterface, concreteType, sessionField, dataField);
			}
		}


		//
		// @section: Private fields and members
		//
		#region private static readonly object FSync = new object(); 
		private static readonly object FSync = new object();
		#endregion

		#region private static AssemblyBuilder GeneratedTypesAssembly, ModuleBuilder GeneratedTypesModule;
		private static AssemblyBuilder GeneratedTypesAssembly = null;
		private static ModuleBuilder GeneratedTypesModule = null;
		#endregion

		#region private static int GeneratedTypesCount = 1;
		/// <summary>
		/// Shared by all builders and changed only under FSync.
		/// </summary>
		private static int GeneratedTypesCount = 1;
		#endregion

		#region private static readonly ParameterModifier[] EmptyParameterModifiers = new ParameterModifier[0];
		/// <summary>
		/// Fills the modifiers argument of GetConstructor when the parent's parameterless
		/// constructor is looked up.
		/// </summary>
		private static readonly ParameterModifier[] EmptyParameterModifiers =
			new ParameterModifier[0];
		#endregion

		#region private static readonly MethodInfo ObjectEqualsMethod = typeof(object).GetMethod("Equals", new Type[] { typeof(object) });
		private static readonly MethodInfo ObjectEqualsMethod =
			typeof(object).GetMethod("Equals", new Type[] { typeof(object) });
		#endregion

		#region private static readonly MethodInfo ObjectToStringMethod = typeof(object).GetMethod("ToString");
		private static readonly MethodInfo ObjectToStringMethod =
			typeof(object).GetMethod("ToString");
		#endregion

		#region private static readonly MethodInfo EqualsHelperMethod = typeof(ConcreteTypeBuilder).GetMethod("EqualsHelper");
		/// <summary>
		/// Resolves the public static EqualsHelper below, which the generated Equals calls.
		/// </summary>
		private static readonly MethodInfo EqualsHelperMethod =
			typeof(ConcreteTypeBuilder).GetMethod("EqualsHelper");
		#endregion
		#region private readonly Type ObjectInterfaceType;
		private readonly Type ObjectInterfaceType;
		#endregion

		#region private readonly Type SessionType;
		private readonly Type SessionType;
		#endregion

		#region private readonly Type DataType;
		private readonly Type DataType;
		#endregion

		#region private readonly MethodInfo ObjectInterfaceDataGetter;
		private readonly MethodInfo ObjectInterfaceDataGetter;
		#endregion

		#region private readonly MethodInfo HelperGetIsNullMethod;
		private readonly MethodInfo HelperGetIsNullMethod;
		#endregion

		#region private readonly MethodInfo HelperGetDeletedMethod;
		private readonly MethodInfo HelperGetDeletedMethod;
		#endregion

		#region private readonly MethodInfo HelperGetIdMethod;
		private readonly MethodInfo HelperGetIdMethod;
		#endregion

		#region private readonly MethodInfo HelperGetClassNameMethod;
		private readonly MethodInfo HelperGetClassNameMethod;
		#endregion

		#region private readonly MethodInfo HelperDeleteMethod;
		private readonly MethodInfo HelperDeleteMethod;
		#endregion

		#region private readonly MethodInfo HelperToStringMethod;
		private readonly MethodInfo HelperToStringMethod;
		#endregion

		#region private readonly MethodInfo HelperToStringWithViewNameMethod;
		private readonly MethodInfo HelperToStringWithViewNameMethod;
		#endregion

		#region private readonly PropertyEmitter[] PropertyEmitters;
		private readonly PropertyEmitter[] PropertyEmitters;
		#endregion


		/// <summary>
		/// Emits a public constructor taking (SessionType, DataType); Wrapper builds its creation
		/// delegate against exactly this signature.
		/// </summary>
		private void DefineConstructor(Type parent, TypeBuilder concreteType, FieldInfo sessionField, FieldInfo dataField)
		{
			ConstructorBuilder ctorBuilder = concreteType.DefineConstructor(MethodAttributes.Public,
				CallingConventions.Standard, new Type[] { SessionType, DataType });
			ILGenerator il = ctorBuilder.GetILGenerator();

			// Looks for a parameterless parent constructor of any visibility, so a protected
			// constructor of an abstract class is found.
			ConstructorInfo parentConstructor = parent.GetConstructor(
				BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic,
				null, System.Type.EmptyTypes, EmptyParameterModifiers);
			// If the parent has no parameterless constructor, no base constructor is called and
			// only the two fields are assigned.
			if (parentConstructor != null)
			{
				il.Emit(OpCodes.Ldarg_0);						// push 1st argument (reference to current instance)
				il.Emit(OpCodes.Call, parentConstructor);		// call base class constructor .ctor()
			}

			// this._session = session;
			il.Emit(OpCodes.Ldarg_0);						// push 1st argument (reference to current instance)
			il.Emit(OpCodes.Ldarg_1);						// push 2nd argument (session)
			il.Emit(OpCodes.Stfld, sessionField);			// store value into field _session

			// this._data = data;
			il.Emit(OpCodes.Ldarg_0);						// push 1st argument (reference to current instance)
			il.Emit(OpCodes.Ldarg_2);						// push 3rd argument (data)
			il.Emit(OpCodes.Stfld, dataField);			    // store value into field _data

			// return
			il.Emit(OpCodes.Ret);							// return
		}


		/// <summary>
		/// Equals forwards to EqualsHelper, so two distinct wrapper instances can compare equal
		/// through ObnoDexObject.SameObjects; ToString forwards to the helper's GetToString.
		/// </summary>
		private void OverrideObjectMethods(TypeBuilder concreteType)
		{
			ILGenerator il;

			// public override bool Equals(object other)
			il = EmitUtility.OverrideMethod(concreteType, ObjectEqualsMethod,
				new Type[] { typeof(object) }).GetILGenerator();
			il.Emit(OpCodes.Ldarg_0);						// push 1st argument (IObnoDexObject instance)
			il.Emit(OpCodes.Ldarg_1);						// push 2st argument (other)
			il.Emit(OpCodes.Call, EqualsHelperMethod);      // call EqualsHelper(this, other)
			il.Emit(OpCodes.Ret);

			// public override string ToString()
			il = EmitUtility.OverrideMethod(concreteType, ObjectToStringMethod, new Type[0]).GetILGenerator();
			il.Emit(OpCodes.Ldarg_0);                       // push 1st argument (IObnoDexObject instance)
			il.Emit(OpCodes.Call, HelperToStringMethod);    // call GetToString(this)
			il.Emit(OpCodes.Ret);                           // return  
		}


		/// <summary>
		/// The Data and Session getters return the private fields directly; the remaining members
		/// pass the instance to the matching helper method, so their behaviour lives in the helper
		/// type.
		/// </summary>
		private void OverrideIObnoDexObjectMethods(TypeBuilder concreteType, FieldInfo sessionField, FieldInfo dataField,
			ObnoDexObjectClassOrInterfaceMetadata obnoDexObjectClassOrInterfaceMetadata)
		{
			ILGenerator il;

			// protected IObnoDexObjectData IObnoDexObjectData.Data
			il = EmitUtility.OverrideMethod(concreteType, ObjectInterfaceDataGetter, new Type[0]).GetILGenerator();
			il.Emit(OpCodes.Ldarg_0);						// push 1st argument (reference to current instance)
			il.Emit(OpCodes.Ldfld, dataField);				// fetch the data field
			il.Emit(OpCodes.Ret);							// return

			// protected ObnoDexSession ObnoDexObject.Session
			il = EmitUtility.OverrideMethod(concreteType, obnoDexObjectClassOrInterfaceMetadata.SessionGetter, new Type[0]).
				GetILGenerator();
			il.Emit(OpCodes.Ldarg_0);						// push 1st argument (reference to current instance)
			il.Emit(OpCodes.Ldfld, sessionField);			// fetch the session field
			il.Emit(OpCodes.Ret);							// return

			// public virtual bool IsNull
			il = EmitUtility.OverrideMethod(concreteType, obnoDexObjectClassOrInterfaceMetadata.IsNullGetter, new Type[0]).
				GetILGenerator();
			il.Emit(OpCodes.Ldarg_0);						// push 1st argument (reference to current instance)
			il.Emit(OpCodes.Call, HelperGetIsNullMethod);   // call GetIsNull(this)
			il.Emit(OpCodes.Ret);							// return

			// public bool Deleted
			il = EmitUtility.OverrideMethod(concreteType, obnoDexObjectClassOrInterfaceMetadata.DeletedGetter, new Type[0]).
				GetILGenerator();
			il.Emit(OpCodes.Ldarg_0);						// push 1st argument (reference to current instance)
			il.Emit(OpCodes.Call, HelperGetDeletedMethod);  // call GetDeleted(this)
			il.Emit(OpCodes.Ret);							// return

			// public string Id
			il = EmitUtility.OverrideMethod(concreteType, obnoDexObjectClassOrInterfaceMetadata.IdGetter, new Type[0]).
				GetILGenerator();
			il.Emit(OpCodes.Ldarg_0);						// push 1st argument (reference to current instance)
			il.Emit(OpCodes.Call, HelperGetIdMethod);		// call GetId(this)
			il.Emit(OpCodes.Ret);							// return

			// public string ClassName
			il = EmitUtility.OverrideMethod(concreteType, obnoDexObjectClassOrInterfaceMetadata.ClassNameGetter, new Type[0]).
				GetILGenerator();
			il.Emit(OpCodes.Ldarg_0);						// push 1st argument (reference to current instance)
			il.Emit(OpCodes.Call, HelperGetClassNameMethod); // call GetClassName(this)
			il.Emit(OpCodes.Ret);							// return

			// public void Delete()
			il = EmitUtility.OverrideMethod(concreteType, obnoDexObjectClassOrInterfaceMetadata.DeleteMethod, new Type[0]).
				GetILGenerator();
			il.Emit(OpCodes.Ldarg_0);						// push 1st argument (reference to current instance)
			il.Emit(OpCodes.Call, HelperDeleteMethod);      // call Delete(this)
			il.Emit(OpCodes.Ret);							// return
		}


		/// <summary>
		/// Implements ToString(string) by passing the instance and the view name unchanged to the
		/// helper's GetToStringWithViewName.
		/// </summary>
		private void OverrideToStringWithViewNameMethod(TypeBuilder concreteType,
			ObnoDexObjectClassOrInterfaceMetadata obnoDexObjectClassOrInterfaceMetadata)
		{
			ILGenerator il;

			il = EmitUtility.OverrideMethod(concreteType, obnoDexObjectClassOrInterfaceMetadata.ToStringWithViewNameMethod,
				new Type[] { typeof(string) }).GetILGenerator();
			il.Emit(OpCodes.Ldarg_0);						// push 1st argument (IObnoDexObject instance)
			il.Emit(OpCodes.Ldarg_1);						// push 2st argument (viewName)
			il.Emit(OpCodes.Call, HelperToStringWithViewNameMethod);      // call GetToStringWithViewName(this, viewName)
			il.Emit(OpCodes.Ret);
		}
		

		private void OverrideDataProperties(Type sourceType, TypeBuilder typeBuilder, FieldInfo sessionField, FieldInfo dataField)
		{
			// NonPublic is included so protected abstract properties are implemented too; only
			// instance properties are considered.
			foreach (PropertyInfo property in sourceType.GetProperties(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance))
			{
				// Members declared on ObnoDexObject itself are skipped; the ones this builder
				// needs come from OverrideIObnoDexObjectMethods.
				if (property.DeclaringType == typeof(ObnoDexObject))
					continue;

				TryOverrideProperty(typeBuilder, sessionField, dataField, property);
			}
		}


		/// <summary>
		/// Returns the first emitter in PropertyEmitters whose CanEmit accepts the property; if
		/// none does, type generation fails with InvalidPropertyType carrying the property's type.
		/// </summary>
		private PropertyEmitter NeedEmitterFor(PropertyInfo property)
		{
			foreach (PropertyEmitter emitter in PropertyEmitters)
			{
				if (emitter.CanEmit(property))
					return emitter;
			}
			throw new InvalidPropertyType(property.PropertyType);
		}


		/// <summary>
		/// Overrides an accessor only when it exists and is abstract, and returns its IL generator;
		/// otherwise returns null, leaving implemented or absent accessors untouched.
		/// </summary>
		private static ILGenerator TryOverrideAbstractAccessor(TypeBuilder typeBuilder, MethodInfo accessor, params Type[] accessorParameters)
		{
			if (accessor == null || !accessor.IsAbstract)
				return null;
			return EmitUtility.OverrideMethod(typeBuilder, accessor, accessorParameters).GetILGenerator();
		}


		/// <summary>
		/// Emitters receive null for any accessor that needs no body.
		/// </summary>
		public void TryOverrideProperty(TypeBuilder typeBuilder, FieldInfo sessionField, FieldInfo dataField, PropertyInfo property)
		{
			ILGenerator getIL = TryOverrideAbstractAccessor(typeBuilder, property.GetGetMethod(true), new Type[0]);
			// A setter is overridden with one parameter of the property's own type.
			ILGenerator setIL = TryOverrideAbstractAccessor(typeBuilder, property.GetSetMethod(true), property.PropertyType);

			// A property with no abstract accessor is skipped before any emitter is looked up, so
			// an unsupported type on a fully implemented property raises no error.
			if ((getIL == null) && (setIL == null))
				return;
			
			NeedEmitterFor(property).EmitAccessors(typeBuilder, property, getIL, setIL);
		}


		//
		// EqualsHelper
		//
		public static bool EqualsHelper(IObnoDexObject obnoDexObject, object test)
		{
			// The as cast yields null both for a null argument and for non-wrapper objects, and
			// plain reference equality then decides; e.g. Equals(null) on a wrapper is false.
			IObnoDexObject otherObnoDexObject = test as IObnoDexObject;
			if (otherObnoDexObject == null)
				return object.ReferenceEquals(obnoDexObject, test);
			// Two wrappers are equal whenever SameObjects says so, even if they are distinct
			// instances.
			return ObnoDexObject.SameObjects(obnoDexObject, otherObnoDexObject);
		}
	}
}
