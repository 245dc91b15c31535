    /*
     * Generates a getter and setter that forward to a named pair of static helper methods, for one
     * exact property type. The constructor resolves Get{X}Property and Set{X}Property up front, so
     * a missing helper fails when the emitter is built rather than when a property is accessed.
     * CanEmit then picks properties of that type bound by value, and EmitAccessors emits the
     * calls.
     */
    using System;
    using System.Reflection;
    using System.Reflection.Emit;

    namespace Sydaza.ObnoDex.Wrappers
    {
        /// <summary>
        /// Класс, который умеет эмитить производные свойства данного типа
        /// </summary>
        public class DataPropertyEmitter : PropertyEmitter
        {
            public readonly Type SupportedType;
            public readonly MethodInfo GetPropertyHelper;
            public readonly MethodInfo SetPropertyHelper;

            public DataPropertyEmitter(Type supportedType, Type helpers, string helperMethods)
            {
                SupportedType = supportedType;
                // For helperMethods "NullableInt" this resolves GetNullableIntProperty and
                // SetNullableIntProperty.
                GetPropertyHelper =
                    NeedHelperMethod(helpers, "Get" + helperMethods + "Property");
                SetPropertyHelper =
                    NeedHelperMethod(helpers, "Set" + helperMethods + "Property");
            }

            private static MethodInfo NeedHelperMethod(Type helpers, string name)
            {
                MethodInfo result = helpers.GetMethod(name);
                if (result == null)
                    throw new Exception(string.Format(
                        "Не найден вспомогательный метод \"{0}\".",
                        name));
                return result;
            }

            public override bool CanEmit(PropertyInfo property)
            {
                // The type must match exactly, so int? and int need separate emitters. A property
                // without ObnoDexPropertyAttribute counts as bound by value.
                return property.PropertyType == SupportedType
                    && ObnoDexPropertyAttribute.GetBinding(property) == ObnoDexPropertyBinding.Value;
            }

            public override void EmitAccessors(TypeBuilder concreteType, PropertyInfo property, ILGenerator getter, ILGenerator setter)
            {
                if (getter != null)
                {
                    // Emits helper(this, dataName). The helper's return value becomes the property
                    // value, so its return type has to equal the property type.
                    getter.Emit(OpCodes.Ldarg_0);
                    getter.Emit(OpCodes.Ldstr, GetDataPropertyName(property));
                    getter.Emit(OpCodes.Call, GetPropertyHelper);
                    getter.Emit(OpCodes.Ret);
                }

                if (setter != null)
                {
                    // Emits helper(this, dataName, value), where ldarg_1 is the setter's incoming
                    // value.
                    setter.Emit(OpCodes.Ldarg_0);
                    setter.Emit(OpCodes.Ldstr, GetDataPropertyName(property));
                    setter.Emit(OpCodes.Ldarg_1);
                    setter.Emit(OpCodes.Call, SetPropertyHelper);
                    setter.Emit(OpCodes.Ret);
                }
            }
        }
    }
