// Stand-in for the Windows COM Scripting Runtime (scrrun.dll) Dictionary interface.
namespace Scripting
{
	/// <summary>
	/// Only Add and a read-only indexer; scrrun's Dictionary also has Count, Exists, Remove, Keys
	/// and Items.
	/// </summary>
	public interface Dictionary
	{
		void Add(object Key, object Item);
		object this[object Key] { get; }
	}
}
