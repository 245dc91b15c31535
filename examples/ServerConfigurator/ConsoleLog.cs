/*
 * Implements ILog for the configurator by writing to the console with a marker for each kind of
 * line. It counts error lines, and the console program returns that count as its exit code.
 */
using System;
using ObnoDex.ServerConfigurator;

namespace ServerConfiguratorExample
{
	/// <summary>Журнал конфигуратора в консоли: разделы, строки с пометкой вида и счётчик ошибок.</summary>
	class ConsoleLog : ILog
	{
		public int ErrorCount { get; private set; }

		public void Section(string title)
		{
			Console.WriteLine();
			Console.WriteLine("== " + title);
		}

		public void InformationLine(string text)
		{
			// An empty text prints a bare blank line, without the three-space indent.
			Console.WriteLine(text == "" ? "" : "   " + text);
		}

		public void WarningLine(string text)
		{
			Console.WriteLine("!  " + text);
		}

		public void ErrorLine(string text)
		{
			// Only ErrorLine adds to the count, so warnings do not affect the exit code.
			ErrorCount++;
			Console.WriteLine("x  " + text);
		}
	}
}
