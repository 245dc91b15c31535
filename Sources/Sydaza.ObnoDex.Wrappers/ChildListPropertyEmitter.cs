    /*
     * Generates the getter of a read-only ObnoDexChildList<T> property so the list is fetched once
     * per wrapper instance and then reused. CanEmit accepts any closed ObnoDexChildList<T>.
     * EmitAccessors adds a private cache field and emits a getter that passes this and the cached
     * value to the helpers' generic GetChildList, stores the result back in the field and returns
     * the field.
     */
    using System;
    using System.Reflection;
    using System.Reflection.Emit;

    namespace Sydaza.ObnoDex.Wrappers
    {
        /// <summary>
        /// Эмиттер для свойств типа ObnoDexChildList
        /// </summary>
        public class ChildListPropertyEmitter : PropertyEmitter
        {
            /// <summary>
            /// Open generic GetChildList taken from the helpers type, closed over each property's
            /// element type when the getter is emitted.
            /// </summary>
            private readonly MethodInfo GetChildListMethod_;

            /// <summary>
            /// Эмиттер для свойств типа ObnoDexChildList
            /// Использует метод Helpers.GetChildList.
            /// </summary>
            /// <param name="helpers"></param>
            public ChildListPropertyEmitter(Type helpers)
            {
                GetChildListMethod_ =
                    helpers.GetMethod("GetChildList");
            }

            public override bool CanEmit(PropertyInfo property)
            {
                return property.PropertyType.IsGenericType
                    && property.PropertyType.GetGenericTypeDefinition() == typeof(ObnoDexChildList<>);
            }

            public override void EmitAccessors(TypeBuilder concreteType, PropertyInfo property, ILGenerator getter, ILGenerator setter)
            {
                if (getter != null)
                {
                    FieldInfo cacheField = DefineFieldForProperty(concreteType, property);
                    Type wrapperType = property.PropertyType.GetGenericArguments()[0];

                    // The three loads leave this (target of the later stfld), then this and the
                    // cached list (the helper's two arguments) on the stack.
                    // ServerWrapperHelper.GetChildList returns a non-null cache unchanged, so with
                    // it only the first call builds a list.
                    getter.Emit(OpCodes.Ldarg_0);
                    getter.Emit(OpCodes.Ldarg_0);
                    getter.Emit(OpCodes.Ldarg_0);
                    getter.Emit(OpCodes.Ldfld, cacheField);
                    getter.Emit(OpCodes.Call, GetChildListMethod_.MakeGenericMethod(wrapperType));
                    getter.Emit(OpCodes.Stfld, cacheField);

                    getter.Emit(OpCodes.Ldarg_0);
                    getter.Emit(OpCodes.Ldfld, cacheField);
                    getter.Emit(OpCodes.Ret);
                }
                if (setter != null)
                {
                    ThrowSetterMustNotBeDeclared(property);
                }
            }
        }
    }
