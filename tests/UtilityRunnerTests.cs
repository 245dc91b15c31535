/*
 * The utility runner's Main is run in-process through ConsoleProgram.Run. Each launch inserts a
 * record with ID '1' into _ObnoDexUtilityLog, runs the program with the application id and that
 * record id, and then reads back the record's State and Log. Successful launches call the sample's
 * customer utility and ProbeUtility to check how XML parameters bind to typed and optional
 * arguments. Failing launches must give the expected exit code, a Failed state and an Error entry.
 * A last test writes to ConsoleAndHtmlFileLog inside a temporary working directory.
 */
using System;
using System.Data;
using System.Globalization;
using System.IO;
using System.Text;
using ObnoDex.Utility;
using Sydaza.InDbs;
using Sydaza.ObnoDex.Runtime;
using Sydaza.ObnoDex.Utility;
using Sydaza.ObnoDex.Utility.Log;
using Xunit;

namespace ObnoDex.Tests
{
    // A utility of the test assembly: found among the loaded assemblies (the sample's own is loaded from Web/bin).
    public class ProbeUtility : UtilityClass
    {
        public ProbeUtility(DataApplication application, UtilityLog log, string context)
            : base(application, log, context)
        {
        }

        /// <summary>
        /// The invariant culture keeps the decimal point as a dot and the date in a fixed form, so
        /// the test can match the exact text. When the parameters omit note, its default value is
        /// what gets logged.
        /// </summary>
        public void Probe(DateTime date, decimal amount, bool flag, string note = "нет")
        {
            Log.Append(EventKind.Warning, string.Format(CultureInfo.InvariantCulture, "{0:yyyy-MM-dd HH:mm} {1} {2} {3} {4}", date, amount, flag, note, Context));
        }

        /// <summary>
        /// The runner logs this exception's message and ends with exit code 10.
        /// </summary>
        public void Fail()
        {
            throw new InvalidOperationException("Сбой утилиты");
        }

        // Not a utility method: it overrides UtilityClass's.
        public override void Dispose()
        {
        }
    }

    // 012's runner through its Main: the launch record in, the exit code and the record's state and log out.
    public class UtilityRunnerTests
    {
        private const string CustomerUtility = "Sample.Utilities.CustomerUtility";

        /// <summary>
        /// The program's console output is captured and then dropped; only the exit code is
        /// returned.
        /// </summary>
        private static int Run(params string[] args)
        {
            string output;
            return ConsoleProgram.Run("ObnoDex.Utility", "ObnoDex.Utility.Program", out output, args);
        }

        // Writes a launch record "1", runs it and returns the exit code with the record's State and Log.
        private static int Launch(string className, string methodName, string parameters, out string state, out string log)
        {
            // The ID and Context are fixed, and the three placeholders are bound in order to the
            // class name, method name and parameters XML.
            using (DataSession session = new DataApplication(SampleApp.Id).CreateSession())
            using (InDbCommand command = session.Db.CreateCommand("INSERT INTO [_ObnoDexUtilityLog] ([ID], [Context], [ClassName], [MethodName], [Parameters]) VALUES ('1', 'Managers', ?, ?, ?)"))
                command.Execute(className, methodName, parameters);
            int result = Run(SampleApp.Id, "1");
            using (DataSession session = new DataApplication(SampleApp.Id).CreateSession())
            using (InDbCommand command = session.Db.CreateCommand("SELECT [State], [Log] FROM [_ObnoDexUtilityLog] WHERE [ID] = '1'"))
            using (IDataReader reader = command.ExecuteReader())
            {
                reader.Read();
                state = reader.GetString(0);
                // A null Log is read as an empty string, so the Contains asserts work on it
                // directly.
                log = reader.IsDBNull(1) ? "" : reader.GetString(1);
            }
            return result;
        }

        [Fact]
        public void RunsSampleUtilityFromWebBin()
        {
            SampleApp.Copy();
            string state, log;
            // Each parameter element is named after a method argument. Adding 2 customers with the
            // given name leaves exactly one customer named that name followed by " 2", which the
            // query below checks.
            Assert.Equal(0, Launch(CustomerUtility, "AddCustomers", "<parameters><count>2</count><name>Клиент</name></parameters>", out state, out log));
            Assert.Equal("Completed", state);
            Assert.Contains("kind=\"Information\"", log);
            Assert.Contains("Добавлено клиентов: 2, всего клиентов: 2", log);
            using (DataSession session = new DataApplication(SampleApp.Id).CreateSession())
                Assert.Single(session["Sample/Customer"].Query("", "Name = ?", "Клиент 2"));
        }

        [Fact]
        public void BindsTypedAndOptionalArguments()
        {
            SampleApp.Copy();
            string state, log;
            // The date is given in day.month.year form, the amount with a dot, and the flag as
            // "1", which binds to true; note is omitted. The log line lists date, amount, flag,
            // note and the record's Managers context.
            Assert.Equal(0, Launch(typeof(ProbeUtility).FullName, "Probe", "<parameters><date>05.03.2024 10:30:00</date><amount>12.5</amount><flag>1</flag></parameters>", out state, out log));
            Assert.Contains("2024-03-05 10:30 12.5 True нет Managers", log);
        }

        /// <summary>
        /// An unknown class and the base UtilityClass both give 2. Dispose gives 3 because an
        /// override does not count as a utility method. A bad, missing or unknown argument gives 4,
        /// and both a throwing method and malformed parameters XML give 10.
        /// </summary>
        [Theory]
        [InlineData("Sample.Utilities.NoSuchUtility", "AddCustomers", "", 2, "Класс утилиты \"Sample.Utilities.NoSuchUtility\" не найден")]
        [InlineData("Sydaza.ObnoDex.Utility.UtilityClass", "Run", "", 2, "не найден")]
        [InlineData("ObnoDex.Tests.ProbeUtility", "Dispose", "", 3, "Метод \"Dispose\" не найден")]
        [InlineData(CustomerUtility, "AddCustomers", "<parameters><name>X</name><count>много</count></parameters>", 4, "значение \"много\" не подходит к аргументу \"count\" типа Int32")]
        [InlineData(CustomerUtility, "AddCustomers", "<parameters><name>X</name></parameters>", 4, "не задан аргумент \"count\"")]
        [InlineData(CustomerUtility, "AddCustomers", "<parameters><name>X</name><count>1</count><size/></parameters>", 4, "нет аргумента \"size\"")]
        [InlineData("ObnoDex.Tests.ProbeUtility", "Fail", "", 10, "Сбой утилиты")]
        [InlineData(CustomerUtility, "AddCustomers", "<parameters>", 10, "XmlException")]
        public void ReturnsExitCodeAndLogsTheMistake(string className, string methodName, string parameters, int exitCode, string logged)
        {
            SampleApp.Copy();
            string state, log;
            Assert.Equal(exitCode, Launch(className, methodName, parameters, out state, out log));
            Assert.Equal("Failed", state);
            Assert.Contains("kind=\"Error\"", log);
            Assert.Contains(logged, log);
        }

        [Fact]
        public void ChecksArgumentsApplicationAndRecord()
        {
            SampleApp.Copy();
            // Without a record id the exit code is 5, an unknown application gives 1, and an
            // unknown record gives 10.
            Assert.Equal(5, Run(SampleApp.Id));
            Assert.Equal(1, Run("nosuchapp", "1"));
            Assert.Equal(10, Run(SampleApp.Id, "nosuchrecord"));
        }

        // The first commit's console and HTML log: the base Append passes url, group and stack trace through.
        [Fact]
        public void ConsoleAndHtmlFileLogWritesEntries()
        {
            // The log writes log.html into the current directory, so a unique temporary folder
            // becomes the working directory.
            string folder = Path.Combine(Path.GetTempPath(), "obnodex-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            string current = Environment.CurrentDirectory;
            Environment.CurrentDirectory = folder;
            try
            {
                using (UtilityLog log = new ConsoleAndHtmlFileLog())
                {
                    log.Append(EventKind.Information, "Готово", "http://127.0.0.1/x", "Клиенты");
                    log.Append(EventKind.Error, new InvalidOperationException("Сбой"));
                }
                string html = File.ReadAllText(Path.Combine(folder, "log.html"), Encoding.GetEncoding(1251));
                // The group goes in brackets before the entry, and the url turns the message into
                // a link.
                Assert.Contains("[Клиенты] <p>Information - <a href='http://127.0.0.1/x'>Готово</a></p>", html);
                Assert.Contains("<p>Error - Сбой<br/><span color='red' style='margin-left: 2em;'>System.InvalidOperationException: Сбой", html);
                // Disposing the log at the end of the using block closes the HTML document, so the
                // file ends with the closing tags.
                Assert.EndsWith("</body></html>", html);
            }
            finally
            {
                // The working directory is restored even when an assert fails, so other tests keep
                // their paths.
                Environment.CurrentDirectory = current;
            }
        }
    }
}
