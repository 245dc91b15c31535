namespace Sydaza.ObnoDex
{
	/// <summary>
	/// Selects which emitter handles a property. IsNull and PresentInMetadata properties are
	/// read-only.
	/// </summary>
	public enum ObnoDexPropertyBinding
	{
		/// <summary>
		/// Свойство привязано к значению.
		/// </summary>
		Value,

		/// <summary>
		/// Свойство привязано к признаку NULL.
		/// </summary>
		IsNull,

		/// <summary>
		/// Свойство привязано к признаку присутствия в метаданных.
		/// </summary>
		PresentInMetadata
	}
}
