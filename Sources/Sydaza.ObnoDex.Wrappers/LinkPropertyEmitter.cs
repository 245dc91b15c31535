using System;
using System.Reflection;
using System.Reflection.Emit;

namespace Sydaza.ObnoDex.Wrappers
{
	/// <summary>
	/// Generates link accessors that keep the linked wrapper in a per-property field of the
	/// concrete type.
	/// </summary>
	public class LinkPropertyEmitter : PropertyEmitter
	{
		//
		// constructors
		//
		public LinkPropertyEmitter(Type helpers)
		{
			GetLinkPropertyMethod_ = helpers.GetMethod("GetLinkProperty");
			SetLinkPropertyMethod_ = helpers.GetMethod("SetLinkProperty");
		}


		//
		// IPropertyEmitter members
		//
		public override bool CanEmit(PropertyInfo property)
		{
			// Only interface or abstract IObnoDexObject types qualify. A Value binding is
			// required, so IsNull and PresentInMetadata properties of such a type go to their own
			// emitters.
			if (property.PropertyType.IsInterface || property.PropertyType.IsAbstract)
			{
				if (typeof (IObnoDexObject).IsAssignableFrom(property.PropertyType))
					return (ObnoDexPropertyAttribute.GetBinding(property) == ObnoDexPropertyBinding.Value);
			}

			return false;
		}


		public override void EmitAccessors(TypeBuilder concreteType, PropertyInfo property, ILGenerator getter, ILGenerator setter)
		{
			FieldInfo linkField = DefineFieldForProperty(concreteType, property);

			if (getter != null)
			{
				// _link = Helper.GetLinkProperty(this, "name", _link); return _link, где:
				//   name - имя связанного свойства.
				ILGenerator il = getter;
				il.Emit(OpCodes.Ldarg_0);						// push 1st argument (IObnoDexObject instance)
				// The first this stays on the stack as the Stfld target. The second this is the
				// helper call's obj argument.
				il.Emit(OpCodes.Ldarg_0);						// push 1st argument (IObnoDexObject instance)
				il.Emit(OpCodes.Ldstr, GetDataPropertyName(property));
				il.Emit(OpCodes.Ldarg_0);						// push 1st argument (IObnoDexObject instance)
				il.Emit(OpCodes.Ldfld, linkField);			    // fetch linkField
				// No helper instance is pushed, so the method found by name has to be static and
				// take (this, name, cachedLink).
				il.Emit(OpCodes.Call, GetLinkPropertyMethod_.MakeGenericMethod(property.PropertyType));

				il.Emit(OpCodes.Stfld, linkField);			  // _link = GetLinkProperty(this, "name", _link);

				il.Emit(OpCodes.Ldarg_0);						// push 1st argument (IObnoDexObject instance)
				il.Emit(OpCodes.Ldfld, linkField);			    // fetch linkField

				il.Emit(OpCodes.Ret);							// return
			}

			if (setter != null)
			{
				// _link = value; Helper.SetLinkProperty(this, "name", value) - где:
				//   name - имя связанного свойства.
				ILGenerator il = setter;
				// The field is updated before SetLinkProperty runs, so it keeps the new value even
				// if that call throws.
				il.Emit(OpCodes.Ldarg_0);						// push 1st argument (IObnoDexObject instance)
				il.Emit(OpCodes.Ldarg_1);						// push 2nd argument (value)
				il.Emit(OpCodes.Stfld, linkField);			    // write in the field

				il.Emit(OpCodes.Ldarg_0);						// push 1st argument (IObnoDexObject instance)
				il.Emit(OpCodes.Ldstr, GetDataPropertyName(property));
				il.Emit(OpCodes.Ldarg_1);						// push 2nd argument (value)
				il.Emit(OpCodes.Call, SetLinkPropertyMethod_.MakeGenericMethod(property.PropertyType));
				il.Emit(OpCodes.Ret);							// return
			}
		}


		//
		// @section: Fields
		//
		#region private readonly MethodInfo GetLinkPropertyMethod_;
		private readonly MethodInfo GetLinkPropertyMethod_;
		#endregion

		#region private readonly MethodInfo SetLinkPropertyMethod_;
		private readonly MethodInfo SetLinkPropertyMethod_;
		#endregion
	}
}
