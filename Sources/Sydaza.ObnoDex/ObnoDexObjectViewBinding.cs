namespace Sydaza.ObnoDex
{
	/// <summary>
	/// Binding kinds for object view properties. PresentInMetadata properties must be bool and have
	/// no setter.
	/// </summary>
	public enum ObnoDexObjectViewBinding
	{
		/// <summary>
		/// Свойство привязано к значению.
		/// </summary>
		Value,

		/// <summary>
		/// Свойство привязано к признаку присутствия в метаданных.
		/// </summary>
		PresentInMetadata
	}
}
