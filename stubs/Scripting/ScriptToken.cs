// Part of the stand-in for the Windows COM Script Control (msscript.ocx): a token of a script line.
namespace Scripting
{
	internal class ScriptToken
	{
		public ScriptToken(char kind, string text, object value, int column)
		{
			Kind = kind;
			Text = text;
			Value = value;
			Column = column;
		}

		/// <summary>'i' - имя, 'v' - строка или число, 'o' - знак.</summary>
		public char Kind { get; private set; }
		public string Text { get; private set; }
		public object Value { get; private set; }
		public int Column { get; private set; }

		public bool Is(string text)
		{
			return Kind != 'v' && string.Equals(Text, text, System.StringComparison.OrdinalIgnoreCase);
		}
	}
}
