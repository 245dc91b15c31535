using System;
using System.Runtime.Serialization;

namespace Sydaza.ObnoDex.Activity
{
	/// <summary>
	/// Для SoapFormatter Mono: он читает поле DateTime как значение, а потом достраивает его как ISerializable
	/// без SerializationInfo (ArgumentNullException). Суррогат оставляет прочитанное значение как есть.
	/// </summary>
	public class DateTimeSurrogate : SurrogateSelector, ISerializationSurrogate
	{
		/// <summary>
		/// Claims DateTime only. Every other type goes to the base selector chain.
		/// </summary>
		public override ISerializationSurrogate GetSurrogate(Type type, StreamingContext context, out ISurrogateSelector selector)
		{
			if (type != typeof(DateTime))
				return base.GetSurrogate(type, context, out selector);
			selector = this;
			return this;
		}

		/// <summary>
		/// Used only when reading. Serialize does not register this selector.
		/// </summary>
		public void GetObjectData(object obj, SerializationInfo info, StreamingContext context)
		{
			throw new NotSupportedException();
		}

		/// <summary>
		/// Returning obj keeps the DateTime value already read, instead of rebuilding it from info.
		/// </summary>
		public object SetObjectData(object obj, SerializationInfo info, StreamingContext context, ISurrogateSelector selector)
		{
			return obj;
		}
	}
}
