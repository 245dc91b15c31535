    /*
     * Declares a public virtual method in a type being built and binds it as the implementation of
     * a given interface or base method.
     */
    using System;
    using System.Reflection;
    using System.Reflection.Emit;

    namespace Sydaza.ObnoDex.Wrappers
    {
        public static class EmitUtility
        {
            /// <summary>
            /// Создает метод-переопределение в классе
            /// </summary>
            public static MethodBuilder OverrideMethod(TypeBuilder type, MethodInfo method, params Type[] parameterTypes)
            {
                // Name and return type are copied from method, but the caller supplies
                // parameterTypes, which must match method's signature for the override to be
                // accepted.
                MethodBuilder result = type.DefineMethod(
                    method.Name,
                    MethodAttributes.Virtual |
                        MethodAttributes.Public,
                    method.ReturnType,
                    parameterTypes);
                type.DefineMethodOverride(result, method);
                return result;
            }
        }
    }
