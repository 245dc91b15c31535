using System;
using System.Collections.Generic;
using System.Linq;
using ObnoDex.ServerConfigurator;

namespace ServerConfiguratorExample
{
	/// <summary>
	/// Конфигуратор сервера для приложений ИнМеты с идентификаторами из командной строки (по умолчанию sample);
	/// приложения ищутся в OBNODEX_ROOT. Код выхода - число ошибок.
	/// </summary>
	static class Program
	{
		static int Main(string[] args)
		{
			List<string> appIds = args.Length > 0 ? args.ToList() : new List<string> { "sample" };
			var log = new ConsoleLog();
			Configurator.Configure(appIds, log, false);
			Console.WriteLine();
			Console.WriteLine("Ошибок: {0}", log.ErrorCount);
			return log.ErrorCount;
		}
	}
}
