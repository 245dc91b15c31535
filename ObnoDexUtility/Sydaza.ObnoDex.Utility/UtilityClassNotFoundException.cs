/*
 * Exception reporting that a utility class could not be found, carrying only a message.
 */
using System;

namespace Sydaza.ObnoDex.Utility {
	/// <summary>Класс утилиты не найден.</summary>
	public class UtilityClassNotFoundException : Exception {
		public UtilityClassNotFoundException(string message)
			: base(message) {
		}
	}
}
