// Stand-in for the Windows COM Script Control (msscript.ocx) Error object: the last script error.
namespace Scripting
{
	public class Error
	{
		public int Number { get; internal set; }
		public string Description { get; internal set; }
		public int Line { get; internal set; }
		public int Column { get; internal set; }
		public string Text { get; internal set; }

		internal void Clear()
		{
			Number = 0;
			Description = string.Empty;
			Line = 0;
			Column = 0;
			Text = string.Empty;
		}
	}
}
