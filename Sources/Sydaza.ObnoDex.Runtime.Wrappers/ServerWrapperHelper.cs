    using System;

    namespace Sydaza.ObnoDex.Runtime.Wrappers
    {
        /// <summary>
        /// Static accessors called by the emitted wrapper properties. Each takes the wrapper first
        /// and a property or view name second, which is the order the property emitters push onto
        /// the stack.
        /// </summary>
        public class ServerWrapperHelper
        {
            /// <summary>
            /// Scans the class's object views in order. Names match case-insensitively with
            /// invariant culture, and the first match wins. Returns null when no view matches.
            /// </summary>
            private static MetadataObjectView FindObjectViewMetadata(IObnoDexServerObject obj, string name)
            {
                MetadataObjectViewList objectViews = obj.Data.Class.ObjectViews;
                for (int i = 0; i < objectViews.Count; i++)
                {
                    MetadataObjectView result = objectViews[i];
                    if (String.Equals(result.Name, name, StringComparison.InvariantCultureIgnoreCase))
                        return result;
                }
                return null;
            }

            ///<summary>
            /// Проверка представлении объекта на наличие в метаописании
            ///</summary>
            ///<param name="obj"> Объект</param>
            ///<param name="name"> Имя представления</param>
            ///<returns>True, если представление объекта присутствует в метаописании. Иначе False.</returns>
            public static bool GetObjectViewPresentInMetadata(IObnoDexServerObject obj, string name)
            {
                // The lookup ignores case, so "Default" and "default" both count as present.
                return FindObjectViewMetadata(obj, name) != null;
            }

            ///<summary>
            /// Получить представление объекта
            ///</summary>
            ///<param name="obj"> Объект</param>
            ///<param name="name"> </param>
            ///<returns>
            /// Представление объекта.
            /// Null, если объект пустой.
            /// Exception, если представление не найдено в метаописании.
            /// </returns>
            public static string GetObjectViewValue(IObnoDexServerObject obj, string name)
            {
                // An empty object returns null before the metadata lookup, so a missing view
                // throws only for a non-empty object.
                if (GetIsNull(obj))
                    return null;
                MetadataObjectView metadata = FindObjectViewMetadata(obj, name);
                if (metadata == null)
                    throw new Exception(string.Format("Не найдено представление объекта \"{0}\" в классе \"{1}\".", name, obj.Data.Class.Name));
                // Reads by the name stored in metadata, not the caller's spelling, because the
                // lookup above ignores case.
                return obj.Data.GetView(metadata.Name);
            }

            /// <summary>
            /// Проверка значения свойства на null
            /// </summary>
            /// <param name="obj"> Объект</param>
            /// <param name="name"> Имя свойства</param>
            /// <returns>
            /// True, если значение свойства null
            /// False, в остальных случаях
            /// </returns>
            public static bool GetPropertyIsNull(IObnoDexServerObject obj, string name)
            {
                // Backs the IsNull binding: it reports the null state without reading the typed
                // value.
                return obj.Data[name].IsNull;
            }

            /// <summary>
            /// Проверка свойства на наличие в метаописании
            /// </summary>
            /// <param name="obj"> Объект</param>
            /// <param name="name"> Имя свойства</param>
            /// <returns>True, если свойство присутствует в метаописании. Иначе False.</returns>
            public static bool GetPropertyPresentInMetadata(IObnoDexServerObject obj, string name)
            {
                // Backs the PresentInMetadata binding: only class metadata is consulted, and the
                // object's value is not read.
                return obj.Data.Class.Properties.Find(name) != null;
            }

            /// <summary>
            /// Получить ссылку на объект
            /// </summary>
            /// <param name="obj"> Объект</param>
            /// <param name="name"> Имя свойства наследника</param>
            /// <param name="cachedLink"> Закешированная ссылка</param>
            /// <returns> Ссылка на объект</returns>
            public static WrapperType GetLinkProperty<WrapperType>(IObnoDexServerObject obj, string name, WrapperType cachedLink)
                where WrapperType : class, IObnoDexObject
            {
                // The link is read on every call. The cached wrapper is returned only when it
                // wraps the same data object; otherwise the session builds a wrapper for the
                // current link. A cached value that is not a server object always falls through to
                // the session.
                DataObject link = obj.Data.GetLink(name);
                IObnoDexServerObject linkObj = cachedLink as IObnoDexServerObject;
                if (linkObj != null && DataObject.SameObjects(link, linkObj.Data))
                    return cachedLink;
                else
                    return ((ObnoDexServerSession)obj.Session).Get<WrapperType>(link);
            }

            /// <summary>
            /// Установить значение свойства ссылка
            /// </summary>
            /// <param name="obj"> Объект</param>
            /// <param name="name"> Имя свойства</param>
            /// <param name="value"> Значение свойства</param>
            public static void SetLinkProperty<WrapperType>(IObnoDexServerObject obj, string name, WrapperType value)
                where WrapperType : IObnoDexObject
            {
                // A null value, or one that is not a server object, clears the link by passing
                // null data.
                IObnoDexServerObject valueObj = value as IObnoDexServerObject;
                obj.Data.SetLink(name, valueObj != null ? valueObj.Data : null);
            }

            /// <summary>
            /// Получить значение свойства енумератора
            /// </summary>
            /// <typeparam name="EnumType"> Тип енумератора</typeparam>
            /// <param name="obj"> Объект</param>
            /// <param name="name"> Имя свойства</param>
            /// <returns>
            /// Null - если свойство null
            /// Иначе - значение свойства
            /// </returns>
            public static EnumType? GetEnumProperty<EnumType>(IObnoDexServerObject obj, string name)
                where EnumType : struct
            {
                // Null is checked first so the integer read runs only on a set value.
                // Enum.ToObject does not require a defined member, so a stored 7 for an enum with
                // members 0..2 yields (EnumType)7.
                if (obj.Data[name].IsNull)
                    return null;
                return (EnumType)Enum.ToObject(typeof(EnumType), obj.Data.GetInteger(name));
            }

            /// <summary>
            /// Установить значение свойства енумератора
            /// </summary>
            /// <typeparam name="EnumType"> Тип енумератора</typeparam>
            /// <param name="obj"> Объект</param>
            /// <param name="name"> Имя свойства</param>
            /// <param name="value"> Значение свойства</param>
            public static void SetEnumProperty<EnumType>(IObnoDexServerObject obj, string name, EnumType? value)
                where EnumType : struct
            {
                // Convert.ToInt32 takes the enum's underlying value; an enum value outside int
                // range raises OverflowException. Null clears the stored value instead of writing
                // one.
                if (value != null)
                    obj.Data.SetInteger(name, Convert.ToInt32(value));
                else
                    obj.Data[name].Clear();
            }

            /// <summary>
            /// Получить значение свойства строка
            /// </summary>
            /// <param name="obj"> Объект</param>
            /// <param name="name"> Имя свойства</param>
            /// <returns>
            /// Null - если свойство null
            /// Иначе - значение свойства
            /// </returns>
            public static string GetStringProperty(IObnoDexServerObject obj, string name)
            {
                return obj.Data.GetString(name);
            }

            /// <summary>
            /// Установить значение свойства строка
            /// </summary>
            /// <param name="obj"> Объект</param>
            /// <param name="name"> Имя свойства</param>
            /// <param name="value"> Значение свойства</param>
            public static void SetStringProperty(IObnoDexServerObject obj, string name, string value)
            {
                // Null clears the property rather than being stored. Every setter below follows
                // the same rule.
                if (value != null)
                    obj.Data.SetString(name, value);
                else
                    obj.Data[name].Clear();
            }

            /// <summary>
            /// Получить значение свойства целое число
            /// </summary>
            /// <returns> Значение свойства. Null - если свойство null.</returns>
            public static int? GetNullableIntProperty(IObnoDexServerObject obj, string name)
            {
                // All nullable getters below follow one pattern: return null when the stored value
                // is null, otherwise read the typed value.
                if (obj.Data[name].IsNull)
                    return null;
                return obj.Data.GetInteger(name);
            }

            /// <summary>
            /// Установить значение целочисленного свойства
            /// </summary>
            public static void SetNullableIntProperty(IObnoDexServerObject obj, string name, int? value)
            {
                if (value != null)
                    obj.Data.SetInteger(name, value.Value);
                else
                    obj.Data[name].Clear();
            }

            /// <summary>
            /// Получить значение числового свойства
            /// </summary>
            /// <returns> Значение свойства. Null - если свойство null.</returns>
            public static double? GetNullableDoubleProperty(IObnoDexServerObject obj, string name)
            {
                if (obj.Data[name].IsNull)
                    return null;
                return obj.Data.GetDouble(name);
            }

            /// <summary>
            /// Установить значение числового свойства
            /// </summary>
            public static void SetNullableDoubleProperty(IObnoDexServerObject obj, string name, double? value)
            {
                if (value != null)
                    obj.Data.SetDouble(name, value.Value);
                else
                    obj.Data[name].Clear();
            }

            /// <summary>
            /// Получить значение свойства типа "N.DN".
            /// </summary>
            /// <returns> Значение свойства. Null - если свойство null.</returns>
            public static decimal? GetNullableDecimalProperty(IObnoDexServerObject obj, string name)
            {
                if (obj.Data[name].IsNull)
                    return null;
                return obj.Data.GetDecimal(name);
            }

            /// <summary>
            /// Установить значение свойства типа "N.DN".
            /// </summary>
            public static void SetNullableDecimalProperty(IObnoDexServerObject obj, string name, decimal? value)
            {
                if (value != null)
                    obj.Data.SetDecimal(name, value.Value);
                else
                    obj.Data[name].Clear();
            }

            /// <summary>
            /// Получить значение свойства дата
            /// </summary>
            /// <returns> Значение свойства. Null - если свойство null.</returns>
            public static DateTime? GetNullableDateTimeProperty(IObnoDexServerObject obj, string name)
            {
                if (obj.Data[name].IsNull)
                    return null;
                return obj.Data.GetDateTime(name);
            }

            /// <summary>
            /// Установить значение свойства дата
            /// </summary>
            public static void SetNullableDateTimeProperty(IObnoDexServerObject obj, string name, DateTime? value)
            {
                if (value != null)
                    obj.Data.SetDateTime(name, value.Value);
                else
                    obj.Data[name].Clear();
            }

            /// <summary>
            /// Получить значение свойства логическое
            /// </summary>
            /// <returns> Значение свойства. Null - если свойство null.</returns>
            public static bool? GetNullableBooleanProperty(IObnoDexServerObject obj, string name)
            {
                if (obj.Data[name].IsNull)
                    return null;
                return obj.Data.GetBoolean(name);
            }

            /// <summary>
            /// Установить значение свойства логическое
            /// </summary>
            public static void SetNullableBooleanProperty(IObnoDexServerObject obj, string name, bool? value)
            {
                if (value != null)
                    obj.Data.SetBoolean(name, value.Value);
                else
                    obj.Data[name].Clear();
            }

            /// <summary>
            /// Получить значение свойства типа "Б"
            /// </summary>
            /// <returns> Значение свойства. Null - если свойство null.</returns>
            public static byte[] GetBinaryProperty(IObnoDexServerObject obj, string name)
            {
                if (obj.Data[name].IsNull)
                    return null;
                // The property must be a BinaryProperty, or the cast throws InvalidCastException.
                return ((BinaryProperty)obj.Data[name]).Value;
            }

            /// <summary>
            /// Установить значение свойства типа "Б"
            /// </summary>
            public static void SetBinaryProperty(IObnoDexServerObject obj, string name, byte[] value)
            {
                // Uses the same cast as the getter; null clears instead of assigning.
                if (value != null)
                    ((BinaryProperty)obj.Data[name]).Value = value;
                else
                    obj.Data[name].Clear();
            }

            /// <summary>
            /// Получить список наследников объекта
            /// </summary>
            /// <returns></returns>
            public static ObnoDexChildList<WrapperType> GetChildList<WrapperType>(IObnoDexServerObject obj, ObnoDexChildList<WrapperType> cachedChildList)
                where WrapperType : IObnoDexObject
            {
                // The helper does not store the list itself. The emitted getter writes the result
                // into its cache field, so later calls return that same list.
                if (cachedChildList != null)
                    return cachedChildList;
                // Maps the wrapper type to its metadata class, then to the child reference in this
                // object's class that points to it.
                var wrapper = ObnoDexServerSession.Wrappers.Get(typeof(WrapperType));
                ObnoDexServerSession session = (ObnoDexServerSession)obj.Session;
                MetadataChildRef f = obj.Data.Class.Childs.Need(session.GetClass(wrapper));
                return new ObnoDexServerChildList<WrapperType>(
                    session,
                    obj.Data.GetChilds(f));
            }

            public static bool GetIsNull(IObnoDexServerObject obj)
            {
                return obj.Data.IsNull;
            }

            public static bool GetDeleted(IObnoDexServerObject obj)
            {
                return obj.Data.IsDeleted;
            }

            public static string GetId(IObnoDexServerObject obj)
            {
                return obj.Data.Id.ToString();
            }

            public static string GetClassName(IObnoDexServerObject obj)
            {
                MetadataClass metadata = obj.Data.Class;
                // A data object without a class yields null instead of throwing.
                if (metadata == null)
                    return null;
                return metadata.Name;
            }

            /// <summary>
            /// Получить строку с предсталением, заведенным в классе
            /// </summary>
            /// <returns> Строковое представление объекта</returns>
            public static string GetToString(IObnoDexServerObject obj)
            {
                // Uses the view named "default". The name goes straight to GetView, without the
                // case-insensitive metadata lookup that GetObjectViewValue does.
                return obj.Data.GetView("default");
            }

            /// <summary>
            /// Получить строку с предсталением, заведенным в классе
            /// </summary>
            /// <param name="objectView"> Имя представления объекта</param>
            /// <returns> Строковое представление объекта</returns>
            public static string GetToStringWithViewName(IObnoDexServerObject obj, string objectView)
            {
                // The caller's name is passed as given, with no metadata check.
                return obj.Data.GetView(objectView);
            }

            /// <summary>
            /// Удалить объект
            /// </summary>
            public static void Delete(IObnoDexServerObject obj)
            {
                obj.Data.Delete();
            }
        }
    }
