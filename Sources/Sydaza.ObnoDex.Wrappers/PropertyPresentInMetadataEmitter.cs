/*
 * Implements read-only properties that report whether a data property exists in metadata; the
 * getter passes the instance and the bound name to the helper's GetPropertyPresentInMetadata.
 */
using System;
using System.Reflection;
using System.Reflection.Emit;

namespace Sydaza.ObnoDex.Wrappers
{
	public class PropertyPresentInMetadataEmitter : PropertyEmitter
	{
		//
		// constructors
		//
		public PropertyPresentInMetadataEmitter(Type helpers)
		{
			GetPropertyPresentInMetadataMethod_ = helpers.GetMethod("GetPropertyPresentInMetadata");
		}


		//
		// IPropertyEmitter members
		//
		public override bool CanEmit(PropertyInfo property)
		{
			// Chosen by binding alone, whatever the property type, provided no earlier emitter in
			// the builder's list matched.
			return (ObnoDexPropertyAttribute.GetBinding(property) == ObnoDexPropertyBinding.PresentInMetadata);
		}


		public override void EmitAccessors(TypeBuilder concreteType, PropertyInfo property, ILGenerator getter, ILGenerator setter)
		{
			if (getter != null)
			{
				// return Helper.GetPropertyPresentInMetadata(this, "name")
				//   Helper - класс, реализующий функциональность обертки для этого типа IObnoDexObject.
				ILGenerator il = getter;
				il.Emit(OpCodes.Ldarg_0);                   // push 1st argument (IObnoDexObject instance)
				// The bound data property name is baked into the IL as a string literal.
				il.Emit(OpCodes.Ldstr, GetDataPropertyName(property));
				il.Emit(OpCodes.Call, GetPropertyPresentInMetadataMethod_);
				il.Emit(OpCodes.Ret);						// return
			}

			// A declared abstract setter is rejected, so such properties stay read-only.
			if (setter != null)
				ThrowSetterMustNotBeDeclared(property);
		}


		//
		// @section: Fields
		//
		#region private readonly MethodInfo GetPropertyPresentInMetadataMethod_;
		private readonly MethodInfo GetPropertyPresentInMetadataMethod_;
		#endregion
	}
}
