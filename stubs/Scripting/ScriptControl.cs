// Stand-in for the Windows COM Script Control (msscript.ocx), wrapped as IDisposable the way the project used it.
// There is no VBScript here: AddCode runs, through ScriptInterpreter, the statements that the project's own code
// generates (SqlSelectHandler) and that the sample's scripts use; for anything else it fills Error and throws,
// as the Script Control does.
using System;
using System.Runtime.InteropServices;

namespace Scripting
{
	public class ScriptControl : IDisposable
	{
		private readonly ScriptInterpreter FInterpreter = new ScriptInterpreter();
		private readonly Error FError = new Error();

		public string Language { get; set; }
		public int Timeout { get; set; }

		public Error Error
		{
			get { return FError; }
		}

		public void AddObject(string Name, object Object, bool AddMembers)
		{
			FInterpreter.AddObject(Name, Object, AddMembers);
		}

		public void AddCode(string Code)
		{
			try
			{
				FInterpreter.Run(Code);
			}
			catch (ScriptException e)
			{
				FError.Description = e.Message;
				FError.Line = FInterpreter.CurrentLine;
				FError.Text = Code.Replace("\r\n", "\n").Replace('\r', '\n').Split('\n')[FInterpreter.CurrentLine - 1].Trim();
				throw new COMException(e.Message);
			}
		}

		public void Dispose()
		{
		}
	}
}
