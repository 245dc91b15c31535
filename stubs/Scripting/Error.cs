// Stand-in for the Windows COM Script Control (msscript.ocx) Error object: the last script error.
namespace Scripting
{
	/// <summary>
	/// Only three members; the Script Control's Error also has Number, Source, Column and Clear.
	/// </summary>
	public class Error
	{
		public string Description { get; internal set; }
		public int Line { get; internal set; }
		public string Text { get; internal set; }
	}
}
