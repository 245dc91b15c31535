// Part of the stand-in for the Windows COM Script Control (msscript.ocx): a token of a script line.
namespace Scripting
{
	internal class ScriptToken
	{
		public ScriptToken(char kind, string text, object value)
		{
			Kind = kind;
			Text = text;
			Value = value;
		}

		/// <summary>'i' - имя, 'v' - строка или число (Text - null), 'o' - знак.</summary>
		public char Kind { get; private set; }
		public string Text { get; private set; }
		public object Value { get; private set; }

		public bool Is(string text)
		{
			return string.Equals(Text, text, System.StringComparison.OrdinalIgnoreCase);
		}
	}
}
