/*
 * Marks a property with a view name and binding, read back by reflection through the static
 * helpers. When the attribute is absent, the helpers fall back to a null name and the Value
 * binding.
 */
using System;
using System.Reflection;

namespace Sydaza.ObnoDex
{
    /// <summary>
    /// AllowMultiple is false, so Get finds at most one instance per property.
    /// </summary>
    [AttributeUsage(AttributeTargets.Property, AllowMultiple = false)]
    public class ObnoDexObjectViewAttribute : Attribute
    {
        public readonly string Name;
        public readonly ObnoDexObjectViewBinding Binding;

        public ObnoDexObjectViewAttribute()
        {
        }

        public ObnoDexObjectViewAttribute(string name)
        {
            Name = name;
            // Giving a name alone defaults to the Value binding, matching what GetBinding returns
            // when no attribute exists.
            Binding = ObnoDexObjectViewBinding.Value;
        }

        public ObnoDexObjectViewAttribute(string name, ObnoDexObjectViewBinding binding)
        {
            Name = name;
            Binding = binding;
        }

        public static ObnoDexObjectViewAttribute Get(MemberInfo memberInfo)
        {
            ObnoDexObjectViewAttribute[] attributes =
                (ObnoDexObjectViewAttribute[])
                Attribute.GetCustomAttributes(memberInfo, typeof(ObnoDexObjectViewAttribute), true);

            return (attributes != null) && (attributes.Length > 0) ? attributes[0] : null;
        }

        public static string GetName(MemberInfo memberInfo)
        {
            var attribute = Get(memberInfo);
            return attribute != null ? attribute.Name : null;
        }

        public static ObnoDexObjectViewBinding GetBinding(MemberInfo memberInfo)
        {
            var attribute = Get(memberInfo);
            return attribute != null ? attribute.Binding : ObnoDexObjectViewBinding.Value;
        }
    }
}
