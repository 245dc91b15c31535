    /*
     * Base for the strategies that supply bodies for abstract wrapper properties. CanEmit decides
     * whether an emitter handles a property, and EmitAccessors writes IL into the getter and
     * setter generators it is given, either of which may be null. The static helpers resolve
     * attribute names, add cache fields, reject setters and look up helper methods for the
     * subclasses.
     */
    using System;
    using System.Reflection;
    using System.Reflection.Emit;

    namespace Sydaza.ObnoDex.Wrappers
    {
        /// <summary>
        /// Клиасс, который умеет эмитить производные свойства данного типа
        /// </summary>
        public abstract class PropertyEmitter
        {
            protected PropertyEmitter()
            {
            }

            public abstract bool CanEmit(PropertyInfo property);
            public abstract void EmitAccessors(
                TypeBuilder concreteType,
                PropertyInfo property,
                ILGenerator getter, 
                ILGenerator setter);

            /// <summary>
            /// The attribute name wins over the property name. StringPropertyIsNull in Test maps to
            /// "StringProperty", while NullableIntProperty has no attribute and maps to
            /// "NullableIntProperty".
            /// </summary>
            protected static string GetDataPropertyName(MemberInfo property)
            {
                string result = ObnoDexPropertyAttribute.GetName(property);
                if (string.IsNullOrEmpty(result))
                    return property.Name;
                else
                    return result;
            }

            protected static string GetObjectViewName(MemberInfo property)
            {
                string result = ObnoDexObjectViewAttribute.GetName(property);
                if (string.IsNullOrEmpty(result))
                    return property.Name;
                else
                    return result;
            }

            protected static FieldInfo DefineFieldForProperty(TypeBuilder typeBuilder, PropertyInfo property)
            {
                // For ChildListProperty this defines the private field _Cached_ChildListProperty,
                // typed as the property's own type.
                string name = "_Cached_" + property.Name;
                return typeBuilder.DefineField(name, property.PropertyType, FieldAttributes.Private);
            }

            /// <summary>
            /// Always throws. Emitters for read-only properties call it, so declaring a setter on
            /// such a property makes type generation fail.
            /// </summary>
            protected static void ThrowSetterMustNotBeDeclared(PropertyInfo property)
            {
                throw new Exception(
                    string.Format(
                    "Свойство \"{0}\" в объекте доступа \"{1}\" не может содержать метода установки значения.",
                    property.Name,
                    property.DeclaringType.FullName));
            }

            protected static MethodInfo NeedHelperMethod(Type helper, string name)
            {
                // Type.GetMethod(string) finds public methods only and throws
                // AmbiguousMatchException when a name is overloaded, so each helper name must be
                // unique on the helpers type.
                MethodInfo result = helper.GetMethod(name);
                if (result == null)
                    throw new Exception(
                        string.Format(
                        "Не найден вспомогательный метод \"{0}\".",
                        name));
                return result;
            }
        }
    }
