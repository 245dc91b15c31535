    using System;
    using System.Reflection;
    using System.Reflection.Emit;

    namespace Sydaza.ObnoDex.Wrappers
    {
        /// <summary>
        /// Эмиттер для свойств привязанных к объектным представлениям
        /// </summary>
        public class ObjectViewEmitter : PropertyEmitter
        {
            private readonly MethodInfo FGetObjectViewValueMethod;

            /// <summary>
            /// Эмиттер для свойств привязанных к объектным представлениям
            /// </summary>
            /// <param name="helper"></param>
            public ObjectViewEmitter(Type helper)
            {
                FGetObjectViewValueMethod = NeedHelperMethod(helper, "GetObjectViewValue");
            }

            /// <summary>
            /// Проверяет, объявлено ли свойство, как объектное представление.
            /// Если свойство, имеет привязку к объектному представлению, 
            /// но не имеет типа string, то метод генерирует исключение.
            /// </summary>
            public override bool CanEmit(PropertyInfo property)
            {
                // Only properties bound with ObnoDexObjectViewBinding.Value are claimed. Other
                // bindings fall through to later emitters.
                ObnoDexObjectViewAttribute attribute = 
                    ObnoDexObjectViewAttribute.Get(property);
                if (attribute == null || attribute.Binding != ObnoDexObjectViewBinding.Value)
                    return false;
                // Throws instead of returning false, so that a view-bound property of the wrong
                // type is not taken by another emitter.
                if (property.PropertyType != typeof(string))
                    throw new Exception(
                        string.Format(
                        "Свойство \"{0}\", объявленное в типе \"{1}\" и привязанное к представлению объекта, должно иметь тип \"string\".",
                        property.Name,
                        property.DeclaringType.FullName));
                return true;
            }

            /// <summary>
            /// Добавляет реализацию свойства, возвращающую значение объектного представления.
            /// </summary>
            public override void EmitAccessors(TypeBuilder concreteType, PropertyInfo property, ILGenerator getter, ILGenerator setter)
            {
                // The view name is fixed as a string literal when the type is generated. The
                // getter calls GetObjectViewValue(this, viewName).
                if (getter != null)
                {
                    getter.Emit(OpCodes.Ldarg_0);
                    getter.Emit(OpCodes.Ldstr, GetObjectViewName(property));
                    getter.Emit(OpCodes.Call, FGetObjectViewValueMethod);
                    getter.Emit(OpCodes.Ret);
                }

                // An abstract setter on a view-bound property is rejected.
                if (setter != null)
                {
                    ThrowSetterMustNotBeDeclared(property);
                }
            }
        }
    }
