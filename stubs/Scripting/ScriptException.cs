// Part of the stand-in for the Windows COM Script Control (msscript.ocx): a script error.
using System;

namespace Scripting
{
	internal class ScriptException : Exception
	{
		public ScriptException(string description)
			: base(description)
		{
		}

		public static ScriptException Syntax()
		{
			return new ScriptException("Синтаксическая ошибка");
		}
	}
}
