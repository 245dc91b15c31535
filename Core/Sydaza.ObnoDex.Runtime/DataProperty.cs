/*
 * Wraps one metadata property of one DataObject, reading and writing it through the object's
 * GetValue, SetValue, GetLink and SetLink. Create picks the subclass: link properties first, then
 * by the value type code.
 */
using System;
using System.Globalization;

namespace Sydaza.ObnoDex.Runtime
{
	/// <summary>
	/// Свойство объекта данных; значение хранится в объекте, свойство - его представление.
	/// </summary>
	public class DataProperty
	{
		protected readonly DataObject FObject;
		private readonly MetadataProperty FMetadata;

		internal DataProperty(DataObject obj, MetadataProperty metadata)
		{
			FObject = obj;
			FMetadata = metadata;
		}

		internal static DataProperty Create(DataObject obj, MetadataProperty metadata)
		{
			// Links are checked before the type code, so a link always gets LinkProperty whatever
			// its value type.
			if (metadata.IsLink)
				return new LinkProperty(obj, metadata);
			switch (DataObject.ValueTypeCode(metadata))
			{
				case TypeCode.String: return new StringProperty(obj, metadata);
				case TypeCode.Int32:
				// Int32 and Int64 share IntegerProperty.
				case TypeCode.Int64: return new IntegerProperty(obj, metadata);
				case TypeCode.Boolean: return new BooleanProperty(obj, metadata);
				case TypeCode.DateTime: return new DateTimeProperty(obj, metadata);
				case TypeCode.Object: return new BinaryProperty(obj, metadata);
				// Type codes not listed above fall back to the untyped base property.
				default: return new DataProperty(obj, metadata);
			}
		}

		public MetadataProperty Metadata
		{
			get { return FMetadata; }
		}

		public bool IsNull
		{
			get { return FObject.GetValue(FMetadata) == null; }
		}

		/// <summary>
		/// Значение без типа: у ссылки - объект, у остальных - значение или null.
		/// </summary>
		public object UntypedValue
		{
			get { return FMetadata.IsLink ? FObject.GetLink(FMetadata) : FObject.GetValue(FMetadata); }
			set
			{
				// For a link only a DataObject goes to SetLink; any other value, including null,
				// goes to SetValue.
				if (FMetadata.IsLink && value is DataObject)
					FObject.SetLink(FMetadata, (DataObject)value);
				else
					FObject.SetValue(FMetadata, value);
			}
		}

		public void Clear()
		{
			// Clears through SetValue, also for link properties.
			FObject.SetValue(FMetadata, null);
		}

		public override string ToString()
		{
			// Invariant culture keeps the text the same on every machine; a null value gives an
			// empty string.
			return Convert.ToString(FObject.GetValue(FMetadata), CultureInfo.InvariantCulture);
		}
	}
}
