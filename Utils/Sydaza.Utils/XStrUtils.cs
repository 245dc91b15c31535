using System;
using System.Globalization;
using System.Xml;

namespace Sydaza.Utils
{
    public class XStrUtils 
    {
        /// <summary>
        /// Marker written for null and DBNull and read back as null. A real string equal to it also
        /// reads back as null.
        /// </summary>
        public const string XStrNull = "{{null}}";
		public static readonly CultureInfo Culture = new XStrCultureInfo();

        /// <summary>
        /// Invariant culture with "." as the currency decimal and date separator and ":" as the
        /// time separator, matching the dd.mm.yyyy hh:mm:ss form parsed below.
        /// </summary>
        class XStrCultureInfo : CultureInfo
        {
            internal XStrCultureInfo() : base(CultureInfo.InvariantCulture.LCID)
            {
                NumberFormat.CurrencyDecimalSeparator = ".";

				DateTimeFormat.TimeSeparator = ":";
				DateTimeFormat.DateSeparator = ".";
            }
        }
        
		/// <summary>
		/// Парсит часть даты
		/// </summary>
		/// <param name="s">dd.mm.yyyy</param>
		/// <returns>DateTime</returns>
		private static DateTime ParseDatePart(string s)
        {
            // Parts are in day, month, year order. Fewer than three parts throws, and
            // XStrToDateTime reports it.
            string[] p = s.Split('.');
            int y = int.Parse(p[2]);
            // Two-digit years pivot at 50: 49 becomes 2049 and 50 becomes 1950. Years of 100 and
            // above are used as written.
            if (y < 50) y += 2000;
            else if (y < 100) y += 1900;

            return new DateTime(y, int.Parse(p[1]), int.Parse(p[0]));
        }

        /// <summary>
        /// Парсит часть времени
        /// </summary>
        /// <param name="s">hh:mm:ss</param>
        /// <param name="date">Дата из ParseDatePart</param>
        /// <returns>DateTime</returns>
        private static DateTime ParseTimePart(string s, DateTime date)
        {
            // All three parts are required, and milliseconds are always zero.
            string[] p = s.Split(':');
            return new DateTime(date.Year, date.Month, date.Day, int.Parse(p[0]), int.Parse(p[1]), int.Parse(p[2]), 0);
        }

        private static readonly char[] NewFormatChars = new char[] { '-', 'T' };

        /// <summary>
        /// Преобразует строку в дату.
        /// Формат dd.mm.yyyy hh:mm:ss (или yyyy-mm-ddThh:mm:ss)
        /// </summary>
        /// <param name="s">string</param>
        /// <returns>DateTime</returns>
        private static DateTime XStrToDateTime(string s)
        {
            try
            {
                s = s.Trim();
                // Any '-' or 'T' selects the XML form, such as yyyy-MM-ddTHH:mm:ss as written by
                // ToXStr(DateTime). The kind stays Unspecified.
                if (s.IndexOfAny(NewFormatChars) >= 0)
                    return XmlConvert.ToDateTime(s, System.Xml.XmlDateTimeSerializationMode.Unspecified);

                bool hasDate = (s.IndexOf('.') >= 0), hasTime = (s.IndexOf(':') >= 0);
                if (hasDate && hasTime)
                {
                    // Date and time must be separated by a single space, date first.
                    string[] p = s.Split(' ');
                    return ParseTimePart(p[1], ParseDatePart(p[0]));
                }
                if (hasDate)
                    return ParseDatePart(s);

                // A time without a date is placed on the current local date.
                if (hasTime)
                    return ParseTimePart(s, DateTime.Now);

                // Input with neither '.' nor ':', including an empty string, yields
                // DateTime.MinValue instead of an error.
                return DateTime.MinValue;
            }
            catch (Exception)
            {
                // Every parse failure becomes one Exception with the trimmed input in its message;
                // the cause is not attached.
                throw new Exception("Некорректный формат даты/времени \"" + s + "\".");
            }
        }

        ///<summary>
		/// Преобразует строку в bool. 
		/// Строка может быть равна "True" или "False", "true" или "false", "1" или "0".
		/// </summary>
		/// <param name="s">строка</param>
		/// <returns>значение</returns>
        private static bool XStrToBool(string s)
        {
            // Exact-case matches only. Any other text goes to XmlConvert.ToBoolean, which throws
            // FormatException for values it does not accept.
            if (s == "True" || s == "true" || s == "1")
                return true;
            if (s == "False" || s == "false" || s == "0")
                return false;
			return XmlConvert.ToBoolean(s);
        }

        #region ToXStr
        public static string ToXStr(bool value)
        {
            return XmlConvert.ToString(value);
        }

        public static string ToXStr(short value)
        {
            return XmlConvert.ToString(value);
        }

        public static string ToXStr(int value)
        {
            return XmlConvert.ToString(value);
        }

        public static string ToXStr(long value)
        {
            return XmlConvert.ToString(value);
        }

        public static string ToXStr(sbyte value)
        {
            return XmlConvert.ToString(value);
        }

        public static string ToXStr(ushort value)
        {
            return XmlConvert.ToString(value);
        }

        public static string ToXStr(uint value)
        {
            return XmlConvert.ToString(value);
        }

        public static string ToXStr(ulong value)
        {
            return XmlConvert.ToString(value);
        }

        public static string ToXStr(byte value)
        {
            return XmlConvert.ToString(value);
        }

        public static string ToXStr(DateTime value)
        {
            // Second precision with no offset. Milliseconds and the kind are not written, so a
            // round trip through XStrToDateTime loses both.
            return XmlConvert.ToString(value, "yyyy-MM-ddTHH:mm:ss");
        }

        public static string ToXStr(decimal value)
        {
            return XmlConvert.ToString(value);
        }

        public static string ToXStr(float value)
        {
            return XmlConvert.ToString(value);
        }

        public static string ToXStr(double value)
        {
            return XmlConvert.ToString(value);
        }

        public static string ToXStr(char value)
        {
            return XmlConvert.ToString(value);
        }

        public static string ToXStr(string value)
        {
            // Only null maps to the marker; an empty string stays empty.
            return (value == null) ? XStrNull : value;
        }

        /// <summary>
        /// Конвертирует значение в строку
        /// </summary>
        /// <param name="o">Объект</param>
        /// <returns>Строка</returns>
        /// <exception cref="Exception">Тип значения не может быть конвертирован</exception>
        public static string ToXStr(object o)
        {
            // null and DBNull both produce the marker, so ToObject returns null, not DBNull, for
            // either.
            if (o == null || o == DBNull.Value)
                return XStrNull;

            switch (Type.GetTypeCode(o.GetType()))
            {
                case TypeCode.Boolean:
                    return ToXStr((bool)o);

                case TypeCode.Int16:
                    return ToXStr((short)o);

                case TypeCode.Int32:
                    return ToXStr((int)o);

                case TypeCode.Int64:
                    return ToXStr((long)o);

                case TypeCode.SByte:
                    return ToXStr((sbyte)o);

                case TypeCode.UInt16:
                    return ToXStr((ushort)o);

                case TypeCode.UInt32:
                    return ToXStr((uint)o);

                case TypeCode.UInt64:
                    return ToXStr((ulong)o);

                case TypeCode.Byte:
                    return ToXStr((byte)o);

                case TypeCode.DateTime:
                    return ToXStr((DateTime)o);

                case TypeCode.Decimal:
                    return ToXStr((decimal)o);

                case TypeCode.Single:
                    return ToXStr((float)o);

                case TypeCode.Double:
                    return ToXStr((double)o);

                case TypeCode.DBNull:
                    return XStrNull;

                case TypeCode.Empty:
                    return string.Empty;

                // Other objects use their own ToString, which may depend on the current culture;
                // ToObject can only return such text as a string.
                case TypeCode.Object:
                case TypeCode.Char:
                case TypeCode.String:
                    return o.ToString();

                default:
                    throw new Exception(string.Format("Объект {0} не может быть использован в ObjectToXStr", o.GetType()));
            }
        }
        #endregion

        #region ToObject
        /// <summary>
        /// Конвертирует строку в объект указанного типа
        /// </summary>
        /// <param name="s">строка</param>
        /// <param name="t">тип</param>
        /// <returns>значение</returns>
        /// <exception cref="Exception">TypeCode не может быть конвертирован</exception>
        /// <exception cref="FormatException">Строка не может быть распознана</exception>
        public static object ToObject(string s, TypeCode t)
        {
            // The marker yields null for every TypeCode, including value types, so callers that
            // unbox the result must check for null first.
            if (s == XStrNull)
                return null;

            // Numbers are parsed by XmlConvert: invariant culture, '.' as the decimal point, no
            // group separators. Bad input throws FormatException, and out-of-range input throws
            // OverflowException.
            switch (t)
            {
                case TypeCode.Boolean:
                    return XStrToBool(s);

                case TypeCode.Int16:
					return XmlConvert.ToInt16(s);

                case TypeCode.Int32:
					return XmlConvert.ToInt32(s);

                case TypeCode.Int64:
					return XmlConvert.ToInt64(s);

                case TypeCode.SByte:
					return XmlConvert.ToSByte(s);

                case TypeCode.UInt16:
					return XmlConvert.ToUInt16(s);

                case TypeCode.UInt32:
					return XmlConvert.ToUInt32(s);

                case TypeCode.UInt64:
					return XmlConvert.ToUInt64(s);

                case TypeCode.Byte:
					return XmlConvert.ToByte(s);

                case TypeCode.DateTime:
                    return XStrToDateTime(s);

                case TypeCode.Decimal:
					return XmlConvert.ToDecimal(s);

                case TypeCode.Single:
					return XmlConvert.ToSingle(s);

                case TypeCode.Double:
					return XmlConvert.ToDouble(s);

                case TypeCode.Char:
					return XmlConvert.ToChar(s);

                // These codes return the raw string unchanged.
                case TypeCode.Empty:
                case TypeCode.Object:
                case TypeCode.DBNull:
                case TypeCode.String:
                    return s;

                default:
                    throw new Exception(string.Format("Значение TypeCode.{0} не может быть использовано в XStrToObject", t));
            }
        }
        #endregion

        #region ToTypedValue

        /// <summary>
        /// Конвертирует строку в значение указанного типа с возвращением значения по умолчанию в случае неудачи
        /// </summary>
        /// <param name="s">Исходное строковое значение</param>
        /// <param name="def">Значение по умолчанию</param>
        /// <returns>Типизированное значение</returns>
        public static bool ToBool(string s, bool def)
        {
            // def is returned only for the marker. Malformed input still throws, as in ToObject;
            // the same holds for the methods below.
            return (s == XStrNull) ? def : XStrToBool(s);
        }

        /// <summary>
        /// Конвертирует строку в значение указанного типа с возвращением значения по умолчанию в случае неудачи
        /// </summary>
        /// <param name="s">Исходное строковое значение</param>
        /// <param name="def">Значение по умолчанию</param>
        /// <returns>Типизированное значение</returns>
        public static int ToInt(string s, int def)
        {
			return (s == XStrNull) ? def : XmlConvert.ToInt32(s);
        }

        /// <summary>
        /// Конвертирует строку в значение указанного типа с возвращением значения по умолчанию в случае неудачи
        /// </summary>
        /// <param name="s">Исходное строковое значение</param>
        /// <param name="def">Значение по умолчанию</param>
        /// <returns>Типизированное значение</returns>
        public static DateTime ToDateTime(string s, DateTime def)
        {
            return (s == XStrNull) ? def : XStrToDateTime(s);
        }

        /// <summary>
        /// Конвертирует строку в значение указанного типа с возвращением значения по умолчанию в случае неудачи
        /// </summary>
        /// <param name="s">Исходное строковое значение</param>
        /// <param name="def">Значение по умолчанию</param>
        /// <returns>Типизированное значение</returns>
        public static decimal ToCurrency(string s, decimal def)
        {
			return (s == XStrNull) ? def : XmlConvert.ToDecimal(s);
        }

        /// <summary>
        /// Конвертирует строку в значение указанного типа с возвращением значения по умолчанию в случае неудачи
        /// </summary>
        /// <param name="s">Исходное строковое значение</param>
        /// <param name="def">Значение по умолчанию</param>
        /// <returns>Типизированное значение</returns>
        public static Double ToDouble(string s, Double def)
        {
            if (s == XStrNull)
                return def;
            // Spaces are stripped and a comma becomes the decimal point, so "1 234,5" parses as
            // 1234.5. A comma used as a group separator, as in "1,234.5", becomes "1.234.5" and
            // fails.
            s = s.Replace(" ", string.Empty).Replace(',', '.');
			return XmlConvert.ToDouble(s);
        }

        /// <summary>
        /// Конвертирует строку в значение указанного типа с возвращением значения по умолчанию в случае неудачи
        /// </summary>
        /// <param name="s">Исходное строковое значение</param>
        /// <param name="def">Значение по умолчанию</param>
        /// <returns>Типизированное значение</returns>
        public static String ToString(String s, String def)
        {
            // Returns def only for the marker; empty strings pass through.
            return (s == XStrNull) ? def : s;
        }
        #endregion
    }
}
