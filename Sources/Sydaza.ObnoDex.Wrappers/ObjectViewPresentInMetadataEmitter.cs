/*
 * Implements read-only bool properties marked with the view attribute's PresentInMetadata binding;
 * the getter passes the instance and the property's view name to the helper's
 * GetObjectViewPresentInMetadata.
 */
using System;
using System.Reflection;
using System.Reflection.Emit;

namespace Sydaza.ObnoDex.Wrappers
{
	public class ObjectViewPresentInMetadataEmitter : PropertyEmitter
	{
		//
		// constructors
		//
		public ObjectViewPresentInMetadataEmitter(Type helper)
		{
			m_getObjectViewPresentInMetadataMethod = helper.GetMethod("GetObjectViewPresentInMetadata");
		}


		public override bool CanEmit(PropertyInfo property)
		{
			ObnoDexObjectViewAttribute viewAttribute = ObnoDexObjectViewAttribute.Get(property);
			// Any other view binding or no attribute returns false, letting NeedEmitterFor try
			// later emitters.
			if (viewAttribute == null || viewAttribute.Binding != ObnoDexObjectViewBinding.PresentInMetadata)
				return false;

			// Throws rather than returning false, so a bound property of the wrong type stops type
			// generation instead of falling through.
			if (property.PropertyType != typeof(bool))
			{
				throw new Exception(string.Format("Свойство \"{0}\", объявленное в типе \"{1}\" и привязанное к признаку присутствия представления объекта в метаданных, должно иметь тип \"bool\".",
					property.Name, property.DeclaringType.FullName));
			}

			return true;
		}


		public override void EmitAccessors(TypeBuilder concreteType, PropertyInfo property, ILGenerator getter, ILGenerator setter)
		{
			if (getter != null)
			{
				// return Helper.GetObjectViewPresentInMetadata(this, "viewName");
				//   Helper - конкретный тип класса-обертки.
				ILGenerator il = getter;
				il.Emit(OpCodes.Ldarg_0);						// push 1st argument (IObnoDexObject instance)
				// The view name is baked into the IL as a string literal.
				il.Emit(OpCodes.Ldstr, GetObjectViewName(property));
				il.Emit(OpCodes.Call, m_getObjectViewPresentInMetadataMethod);
				il.Emit(OpCodes.Ret);							// return
			}

			// A declared abstract setter is rejected.
			if (setter != null)
				ThrowSetterMustNotBeDeclared(property);
		}


		//
		// @section: Fields
		//
		#region private MethodInfo m_getObjectViewPresentInMetadataMethod;
		private readonly MethodInfo m_getObjectViewPresentInMetadataMethod;
		#endregion
	}
}
