    /*
     * Generates accessors for properties of type Nullable<TEnum> bound by value. GetEnumProperty
     * and SetEnumProperty are looked up once as open generics and closed over each property's enum
     * type, so one emitter serves every enum.
     */
    using System;
    using System.Reflection;
    using System.Reflection.Emit;

    namespace Sydaza.ObnoDex.Wrappers
    {
        /// <summary>
        /// Эмиттер для нуллабельных енумов
        /// </summary>
        public class EnumPropertyEmitter : PropertyEmitter
        {
            private readonly MethodInfo FGetEnumPropertyMethod;
            private readonly MethodInfo FSetEnumPropertyMethod;

            public EnumPropertyEmitter(Type helpers)
            {
                FGetEnumPropertyMethod = helpers.GetMethod("GetEnumProperty");
                FSetEnumPropertyMethod = helpers.GetMethod("SetEnumProperty");
            }

            public override bool CanEmit(PropertyInfo property)
            {
                // Checks run cheapest first. An explicit non-Value binding, a non-generic type, a
                // generic type other than Nullable<> (such as List<int>) or a nullable non-enum
                // such as int? all return false and leave the property to other emitters.
                if (ObnoDexPropertyAttribute.GetBinding(property) != ObnoDexPropertyBinding.Value)
                    return false;
                if (!property.PropertyType.IsGenericType)
                    return false;
                if (property.PropertyType.GetGenericTypeDefinition() != typeof(Nullable<>))
                    return false;
                Type nonNullablePart = property.PropertyType.GetGenericArguments()[0];
                return nonNullablePart.IsEnum;
            }

            public override void EmitAccessors(TypeBuilder concreteType, PropertyInfo property, ILGenerator getter, ILGenerator setter)
            {
                if (getter != null)
                {
                    // Emits GetEnumProperty<TEnum>(this, dataName). ServerWrapperHelper's version
                    // returns null for a null stored value and otherwise converts the stored
                    // integer to TEnum.
                    getter.Emit(OpCodes.Ldarg_0);
                    getter.Emit(OpCodes.Ldstr, GetDataPropertyName(property));
                    Type enumType = property.PropertyType.GetGenericArguments()[0];
                    MethodInfo method = FGetEnumPropertyMethod.MakeGenericMethod(enumType);
                    getter.Emit(OpCodes.Call, method);
                    getter.Emit(OpCodes.Ret);
                }
                if (setter != null)
                {
                    // Emits SetEnumProperty<TEnum>(this, dataName, value). ServerWrapperHelper's
                    // version stores the enum as an integer, or clears the data property when
                    // value is null.
                    setter.Emit(OpCodes.Ldarg_0);
                    setter.Emit(OpCodes.Ldstr, GetDataPropertyName(property));
                    setter.Emit(OpCodes.Ldarg_1);
                    Type enumType = property.PropertyType.GetGenericArguments()[0];
                    MethodInfo method = FSetEnumPropertyMethod.MakeGenericMethod(enumType);
                    setter.Emit(OpCodes.Call, method);
                    setter.Emit(OpCodes.Ret);
                }
            }
        }
    }
