using System;

namespace Sydaza.ObnoDex.Wrappers
{
	/// <summary>
	/// Тип свойства объекта доступа не поддерживается ни одним генератором свойств.
	/// </summary>
	public class InvalidPropertyType : Exception
	{
		/// <summary>
		/// Thrown when no property emitter accepts a property. The message carries the full type
		/// name.
		/// </summary>
		public InvalidPropertyType(Type propertyType)
			: base(string.Format("Тип свойства \"{0}\" не поддерживается объектами доступа.", propertyType.FullName))
		{
		}
	}
}
