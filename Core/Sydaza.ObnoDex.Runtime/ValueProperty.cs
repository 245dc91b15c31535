/*
 * Typed access to a data object's stored value: reads go through the object's GetValue and writes
 * through SetValue.
 */
using System;
using System.Globalization;

namespace Sydaza.ObnoDex.Runtime
{
	/// <summary>
	/// Свойство с типизированным значением.
	/// </summary>
	public abstract class ValueProperty<T> : DataProperty
	{
		internal ValueProperty(DataObject obj, MetadataProperty metadata)
			: base(obj, metadata)
		{
		}

		public T Value
		{
			get
			{
				// Value throws when IsNull holds, while ValueDef returns the caller's default
				// instead.
				if (IsNull)
					throw new ObnoDexException(string.Format("Свойство \"{0}\" объекта \"{1}\" не задано.", Metadata.Name, Metadata.Class.Name));
				return ValueDef(default(T));
			}
			set { FObject.SetValue(Metadata, value); }
		}

		public T ValueDef(T defaultValue)
		{
			object value = FObject.GetValue(Metadata);
			if (value == null)
				return defaultValue;
			// Values of another type are converted with the invariant culture; for example, a
			// stored long 5 becomes int 5 for ValueProperty<int>.
			return value is T ? (T)value : (T)Convert.ChangeType(value, typeof(T), CultureInfo.InvariantCulture);
		}
	}
}
