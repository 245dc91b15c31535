/*
 * Turns an application's metadata into a compiled assembly. Make concatenates the generator's
 * output for every metadata class into one C# source and compiles it with the CodeDOM C# provider
 * into Web/bin/ObnoDex.Data.dll under the application's root folder. Each compiler error or
 * warning goes to the log. SetCurrentApplication must come before Make, since Make reads
 * FApplication.
 */
using System;
using System.CodeDom.Compiler;
using System.IO;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using Microsoft.CSharp;
using ObnoDex.Development.Web.ClassHtml.CodeGenerator;
using Sydaza.ObnoDex.Runtime;

namespace AutoGenerator
{
	/// <summary>
	/// Прикладная сборка приложения: абстрактные обёртки (013) всех его классов в том виде, который печатает
	/// WrappersCodeGenerator (004), собранные в Web/bin/ObnoDex.Data.dll папки приложения.
	/// </summary>
	public class GenAutoAssemblyForm : LogForm
	{
		public const string AssemblyFileName = "ObnoDex.Data.dll";

		private DataApplication FApplication;

		public GenAutoAssemblyForm() : base("Сгенерировать", "Прикладная сборка")
		{
			// The button ignores Make's result; failures show only in the log.
			ActionButton.Click += delegate { Make(); };
		}

		/// <summary>Очищает журнал (запуск с ключом -genauto).</summary>
		public void Init()
		{
			LogEdit.Clear();
		}

		public void SetCurrentApplication(DataApplication app)
		{
			FApplication = app;
			Text = "Прикладная сборка приложения " + app.Id;
			Log("Сборка: " + OutputFileName);
		}

		private string OutputFileName
		{
			get { return Path.Combine(FApplication.Settings.RootFolder, "Web", "bin", AssemblyFileName); }
		}

		/// <summary>Генерирует и собирает сборку; false - были ошибки (они в журнале формы).</summary>
		public bool Make()
		{
			StringBuilder source = new StringBuilder("using System;\r\nusing Sydaza.ObnoDex;\r\n");
			WrappersCodeGenerator generator = new WrappersCodeGenerator();
			foreach (MetadataClass cls in FApplication.Metadata.Classes)
				source.Append(WebUtility.HtmlDecode(Regex.Replace(generator.GenerateCode(cls), "<[^>]*>", "")).Replace("using Sydaza.ObnoDex;", ""));
			Directory.CreateDirectory(Path.GetDirectoryName(OutputFileName));
			CompilerParameters parameters = new CompilerParameters(
				new string[] { "System.dll", typeof(Sydaza.ObnoDex.ObnoDexObject).Assembly.Location }, OutputFileName);
			CompilerResults results = new CSharpCodeProvider().CompileAssemblyFromSource(parameters, source.ToString());
			// Compiler line numbers are 1-based over this same text; Trim drops the trailing \r
			// left by splitting on \n.
			string[] lines = source.ToString().Split('\n');
			foreach (CompilerError error in results.Errors)
				Log(string.Format("{0} {1}: {2}\r\n    {3}", error.IsWarning ? "Предупреждение" : "Ошибка", error.Line, error.ErrorText,
					error.Line > 0 && error.Line <= lines.Length ? lines[error.Line - 1].Trim() : ""));
			bool result = !results.Errors.HasErrors;
			Log(result ? string.Format("Готово: классов {0}.", FApplication.Metadata.Classes.Count) : "Сборка не создана.");
			return result;
		}
	}
}
