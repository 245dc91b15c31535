using System;
using System.Xml.Linq;

using Sydaza.ObnoDex.Runtime;
using Sydaza.ObnoDex.Utility;
using Sydaza.ObnoDex.Utility.Log;

namespace ObnoDex.Utility {
	class Program {
		/// <summary>
		/// Exit codes: 0 success, 1 application not opened, 2 utility class not found, 3 method not
		/// found, 4 bad method arguments, 5 wrong argument count, 10 any other exception.
		/// </summary>
		static int Main(string[] args) {
			if (args.Length != 2) {
				//если параметров вызова программы не то количество, что нам нужно, выводим справку и заканчиваем
				Console.WriteLine("Неверное количество параметров.");
				Console.WriteLine("2 параметра: <имя_приложения> <идентификатор_лога_запуска>");
				return 5;
			}

			//объявляем не где-то внутри блока try, чтобы можно было записать в лог ошибку она уже будет внутри журнала
			UtilityLog log = null;

			try {
				//забираем параметры программы
				string applicationName = args[0];
				string logId = args[1];

				//устанавливаем соединение с БД и получаем приложение
				DataApplication application;
				try {
					application = new DataApplication(applicationName);
				} catch {
					//если при попытке получения приложения произошла ошибка, отдаем 1 и отваливаемся в надежде, что это не наша забота
					return 1;
				}
				//работаем через стандартный интерфейс для утилит прикладного слоя
				DataApplicationUtilities utilities = new DataApplicationUtilities(application.Settings);

				//объявляем переменные, инициализируемые в по ссылке из GetUtilityRunParameters, чтобы тем переменным, что инициализируются внутри try {}, была видна область видимости обнаружения исключений в этом блоке кода
				//класс и метод утилиты, метод утилиты
				string utilityContext, className, methodName;
				XElement parameters;
				Type utilityClassType;

				try {
					//забираем значения для вызова
					utilities.GetUtilityRunParameters(logId, out utilityContext, out className, out methodName, out parameters, out log);

					//проверяем сущестование класса утлиты. Выбрасываем UtilityClassNotFoundException, если нет
					utilityClassType = utilities.NeedUtilityClass(className, false);
				} catch (UtilityClassNotFoundException) {
					//если утилиты по запрошенному имени нет в приложении возвращаем 2
					return 2;
				}

				//создаем объект утилиты
				using (UtilityClass utilityClassInstance = (UtilityClass)Activator.CreateInstance(utilityClassType, application, log, utilityContext)) {
					// These returns skip the outer catch, so codes 3 and 4 are not written to the
					// log. The utility instance is disposed before the log.
					try {
						//передаем данные, с которыми вызываем, и отправляем на выполнение
						utilityClassInstance.Run(methodName, parameters);
					} catch (UtilityFunctionNotFoundException) {
						//если утилиты по запрошенному имени у запрошенного класса не реализована возвращаем 3
						return 3;
					} catch (InvalidUtilityMethodArgumentsException) {
						//если передан не корректный набор аргументов для выполняемого метода
						return 4;
					}
				}
			} catch (Exception e) {
				// Failures before log is assigned leave it null, so they are reported only through
				// exit code 10.
				if (log != null) {
					log.Append(Sydaza.ObnoDex.Utility.Log.EventKind.Error, e);
				}
				return 10;
			} finally {
				// Runs on every return inside try, codes 1 to 4 included.
				if (log != null) {
					log.Dispose();
				}
			}

			return 0;
		}
	}
}
