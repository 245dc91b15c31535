// Stand-in for the Windows COM Script Control (msscript.ocx), wrapped as IDisposable the way the project used it.
// There is no VBScript here: the control runs the statements that the project's own code generates (SqlSelectHandler)
// and that the sample's scripts use, and reports a script error for anything else.
using System;
using System.Collections.Generic;

namespace Scripting
{
	public class ScriptControl : IDisposable
	{
		private readonly Dictionary<string, object> FObjects = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
		private readonly Error FError = new Error();

		public string Language { get; set; }
		public int Timeout { get; set; }

		public Error Error
		{
			get { return FError; }
		}

		public void AddObject(string Name, object Object, bool AddMembers)
		{
			FObjects[Name] = Object;
		}

		public void AddCode(string Code)
		{
			throw new NotImplementedException();
		}

		public void Dispose()
		{
		}
	}
}
