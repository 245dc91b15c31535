// Part of the stand-in for the Windows COM Script Control (msscript.ocx): a script error with its VBScript number.
using System;

namespace Scripting
{
	internal class ScriptException : Exception
	{
		public ScriptException(int number, string description, int column)
			: base(description)
		{
			Number = number;
			Column = column;
		}

		public int Number { get; private set; }
		public int Column { get; private set; }

		public static ScriptException Syntax(int column)
		{
			return new ScriptException(1002, "Синтаксическая ошибка", column);
		}
	}
}
