using System;

namespace Sydaza.ObnoDex
{
	/// <summary>
	/// Привязывает тип объекта доступа (абстрактный класс или интерфейс) к реестровому классу.
	/// </summary>
	[AttributeUsage(AttributeTargets.Class | AttributeTargets.Interface, AllowMultiple = false)]
	public class ObnoDexClassAttribute : Attribute
	{
		public readonly string Name;

		public ObnoDexClassAttribute(string name)
		{
			Name = name;
		}

		public static string GetName(Type type)
		{
			// inherit is true, so a derived type without its own attribute uses its base type's
			// class name. Returns null when no type in the chain is bound.
			var a = (ObnoDexClassAttribute[])Attribute.GetCustomAttributes(type, typeof(ObnoDexClassAttribute), true);
			return a.Length > 0 ? a[0].Name : null;
		}
	}
}
