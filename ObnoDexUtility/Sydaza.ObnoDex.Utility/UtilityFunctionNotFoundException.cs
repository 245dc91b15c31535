/*
 * Exception that UtilityClass.Run throws when no derived-class method has the requested name.
 */
using System;

namespace Sydaza.ObnoDex.Utility {
	/// <summary>Метод утилиты не найден.</summary>
	public class UtilityFunctionNotFoundException : Exception {
		public UtilityFunctionNotFoundException(string message)
			: base(message) {
		}
	}
}
