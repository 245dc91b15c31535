/*
 * Maps DataType values to a .NET TypeCode and to a SQLite column type, and maps the metadata
 * data-type text to a DataType. The choice goes by the high byte (TypeMask), with Bigint and
 * MetaCurrency refined by their full value. Example: MetaCurrency is 0x0402, which masks to Float
 * 0x0400, so it becomes TypeCode.Decimal and DECIMAL rather than Double and FLOAT.
 */
using System;

namespace Sydaza.InDbs
{
	public static class InDbUtils
	{
		/// <summary>Тип .NET для значения данного типа (для XStrUtils.ToObject).</summary>
		public static TypeCode DataTypeToTypeCode(DataType dataType)
		{
			switch (dataType & DataType.TypeMask)
			{
				// Only Bigint becomes Int64; Integer and MetaInteger become Int32.
				case DataType.Integer: return dataType == DataType.Bigint ? TypeCode.Int64 : TypeCode.Int32;
				case DataType.Float: return dataType == DataType.MetaCurrency ? TypeCode.Decimal : TypeCode.Double;
				case DataType.DateTime: return TypeCode.DateTime;
				case DataType.Bool: return TypeCode.Boolean;
				case DataType.String:
				case DataType.Text: return TypeCode.String;
				// Var (0) and the TypeBin group fall through here and are kept as objects.
				default: return TypeCode.Object;
			}
		}

		/// <summary>Тип данных по значению атрибута метаданных data-type.</summary>
		public static DataType ObnoDexDataTypeToDataType(string dataType)
		{
			// Case and surrounding spaces are ignored, and null or blank text reads as MetaString.
			switch ((dataType ?? "").Trim().ToLowerInvariant())
			{
				case "":
				case "char":
				case "varchar":
				case "string": return DataType.MetaString;
				case "text":
				case "memo": return DataType.MetaText;
				case "int":
				case "integer": return DataType.MetaInteger;
				case "bigint": return DataType.Bigint;
				case "float":
				case "double": return DataType.MetaDouble;
				case "money":
				case "currency": return DataType.MetaCurrency;
				case "date": return DataType.MetaDate;
				case "time": return DataType.MetaTime;
				case "datetime": return DataType.MetaDateTime;
				case "bit":
				case "bool":
				case "boolean": return DataType.MetaBoolean;
				case "binary": return DataType.SchemaBinary;
				case "duration": return DataType.MetaDuration;
				case "timestamp": return DataType.MetaTimestamp;
				case "var":
				case "variant": return DataType.Var;
				// Any other text is rejected with an exception rather than guessed.
				default: throw new ArgumentException("Неизвестный тип данных \"" + dataType + "\".");
			}
		}

		/// <summary>Длина поля: у строки без заданной длины - 255.</summary>
		internal static int FieldLength(DataType dataType, int length)
		{
			// Example: a MetaString with length 0 or less gets 255, one with length 40 keeps 40,
			// and non-string types keep the given length.
			return (dataType & DataType.TypeMask) == DataType.String && length <= 0 ? 255 : length;
		}

		/// <summary>Тип столбца SQLite; от объявленного типа зависит тип, который возвращает чтение.</summary>
		internal static string SqlTypeName(DataType dataType, int length)
		{
			switch (dataType & DataType.TypeMask)
			{
				case DataType.String: return "VARCHAR(" + FieldLength(dataType, length) + ")";
				case DataType.Integer: return dataType == DataType.Bigint ? "BIGINT" : "INT";
				case DataType.Float: return dataType == DataType.MetaCurrency ? "DECIMAL" : "FLOAT";
				case DataType.DateTime: return "DATETIME";
				case DataType.Bool: return "BIT";
				case DataType.TypeBin: return "BLOB";
				// Text, Var and any unlisted group get TEXT.
				default: return "TEXT";
			}
		}
	}
}
