    using System;
    using System.Reflection;

    namespace Sydaza.ObnoDex
    {
        /// <summary>
        /// Используется для привязки полей данных к свойствам объектов.
        /// Содержит имя свойства объектного класса, привязываемого 
        /// к свойству класса данных. Необязательное свойство Binding устанавливает
        /// режим доступности свойства объекта: значения полей класса данных или 
        /// только сведений о наличии поля
        /// </summary>
        [AttributeUsage(AttributeTargets.Property, AllowMultiple = false)]
        public class ObnoDexPropertyAttribute : Attribute
        {
            public readonly string Name;
            public readonly ObnoDexPropertyBinding Binding;

            /// <summary>
            /// Without an explicit binding, the property binds to the value.
            /// </summary>
            public ObnoDexPropertyAttribute(string name)
            {
                Name = name;
                Binding = ObnoDexPropertyBinding.Value;
            }

            public ObnoDexPropertyAttribute(string name, ObnoDexPropertyBinding binding)
            {
                Name = name;
                Binding = binding;
            }

            public static ObnoDexPropertyAttribute Get(MemberInfo memberInfo)
            {
                // inherit: true also finds the attribute on overridden base properties.
                // AllowMultiple is false, so at most one is expected, and the first is taken.
                var a = (ObnoDexPropertyAttribute[])Attribute.GetCustomAttributes(memberInfo, typeof(ObnoDexPropertyAttribute), true);
                if (a == null || a.Length <= 0)
                    return null;
                return a[0];
            }

            public static string GetName(MemberInfo memberInfo)
            {
                var attribute = Get(memberInfo);
                if (attribute == null)
                    return null;
                return attribute.Name;
            }

            public static ObnoDexPropertyBinding GetBinding(MemberInfo memberInfo)
            {
                var attribute = Get(memberInfo);
                // A property with no attribute binds to its value under its own name.
                if (attribute == null)
                    return ObnoDexPropertyBinding.Value;
                return attribute.Binding;
            }
        }
    }
