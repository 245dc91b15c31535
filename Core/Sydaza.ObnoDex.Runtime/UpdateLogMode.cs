namespace Sydaza.ObnoDex.Runtime
{
	/// <summary>
	/// Режим журнала изменений сессии.
	/// </summary>
	public enum UpdateLogMode
	{
		/// <summary>
		/// Enable is the first member, so it is the value of any unset UpdateLogMode.
		/// </summary>
		Enable,
		Disable
	}
}
