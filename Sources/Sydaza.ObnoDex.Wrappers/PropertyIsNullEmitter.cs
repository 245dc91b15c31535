/*
 * Implements read-only properties bound to a data property's null flag; the getter passes the
 * instance and the bound name to the helper's GetPropertyIsNull.
 */
using System;
using System.Reflection;
using System.Reflection.Emit;

namespace Sydaza.ObnoDex.Wrappers
{
	public class PropertyIsNullEmitter : PropertyEmitter
	{
		//
		// constructors
		//
		public PropertyIsNullEmitter(Type helpers)
		{
			GetPropertyIsNullMethod_ = helpers.GetMethod("GetPropertyIsNull");
		}


		//
		// IPropertyEmitter members
		//
		public override bool CanEmit(PropertyInfo property)
		{
			// Chosen by binding alone, whatever the property type, provided no earlier emitter in
			// the builder's list matched.
			return (ObnoDexPropertyAttribute.GetBinding(property) == ObnoDexPropertyBinding.IsNull);
		}


		public override void EmitAccessors(TypeBuilder concreteType, PropertyInfo property, ILGenerator getter, ILGenerator setter)
		{
			if (getter != null)
			{
				// return Helper.GetPropertyIsNull(this, name)
				ILGenerator il = getter;
				il.Emit(OpCodes.Ldarg_0);                   // push 1st argument (IObnoDexObject instance)
				// The data property name is baked into the IL as a string literal.
				il.Emit(OpCodes.Ldstr, GetDataPropertyName(property));
				il.Emit(OpCodes.Call, GetPropertyIsNullMethod_);
				il.Emit(OpCodes.Ret);						// return
			}

			// A declared abstract setter is rejected, so such properties stay read-only.
			if (setter != null)
				ThrowSetterMustNotBeDeclared(property);
		}


		//
		// @section: Fields
		//
		#region private readonly MethodInfo GetPropertyIsNullMethod_;
		private readonly MethodInfo GetPropertyIsNullMethod_ = typeof(PropertyIsNullEmitter).GetMethod("GetPropertyIsNull");
		#endregion
	}
}
