using System;

namespace Sydaza.ObnoDex.Utility {
	/// <summary>Параметры не подходят к аргументам метода утилиты.</summary>
	public class InvalidUtilityMethodArgumentsException : Exception {
		public InvalidUtilityMethodArgumentsException(string message)
			: base(message) {
		}
	}
}
