/*
 * Static accessors that wrapper objects use to read and write typed properties on the DataRow held
 * in obj.Data; a null row stands for a null object. Typed getters return null when the row is null
 * or the column holds DBNull, and otherwise convert the stored value with System.Convert or a
 * cast. Setters call CheckNotNull first and store DBNull when given null. GetLinkProperty follows
 * a parent relation and reuses a cached wrapper when it already wraps the parent row. Otherwise it
 * builds a new wrapper through the object's ObnoDexDatasetSession.
 */
using System.Data;

namespace Sydaza.ObnoDex.Dataset.Wrappers
{
    public class DatasetWrapperHelper
    {
        public static bool IsNull(IObnoDexDatasetObject obj)
        {
            return obj.Data == null;
        }

        public static bool GetObjectViewPresentInMetadata(IObnoDexDatasetObject obj, string name)
        {
            return false;
        }

        public static string GetObjectViewValue(IObnoDexDatasetObject obj, string name)
        {
            return null;
        }

        public static bool GetPropertyIsNull(IObnoDexDatasetObject obj, string name)
        {
            // A null object counts as a null property. When a row is present, DataRow.IsNull
            // throws if the column is missing from its table.
            return (obj.Data == null) || obj.Data.IsNull(name);
        }

        public static bool GetPropertyPresentInMetadata(IObnoDexDatasetObject obj, string name)
        {
            // A null row gives false, so the column can only be checked when a row is present.
            return (obj.Data != null) && obj.Data.Table.Columns.Contains(name);
        }

        public static WrapperType GetLinkProperty<WrapperType>(IObnoDexDatasetObject obj, string name
            , WrapperType cachedLink) where WrapperType : class, IObnoDexObject
        {
            // Here name is a DataRelation name, not a column name. data stays null when the object
            // is null or has no parent row.
            var data = (obj.Data != null) ? obj.Data.GetParentRow(name) : null;

            var cachedLinkObj = cachedLink as IObnoDexDatasetObject;
            // The rows are compared by reference. When both sides are null, the cached null-object
            // wrapper is returned as well.
            if (cachedLinkObj != null && data == cachedLinkObj.Data)
            {
                return cachedLink;
            }
            // This cast requires the object's session to be an ObnoDexDatasetSession. A null data
            // value produces a wrapper over no row.
            return ((ObnoDexDatasetSession)obj.Session).Get<WrapperType>(data);
        }

        public static void SetLinkProperty<WrapperType>(IObnoDexDatasetObject obj, string name, WrapperType value)
            where WrapperType : IObnoDexObject
        {
            throw new System.NotImplementedException();
        }

        public static EnumType? GetEnumProperty<EnumType>(IObnoDexDatasetObject obj, string name)
            where EnumType : struct
        {
            if (obj.Data == null || obj.Data.IsNull(name))
            {
                return null;
            }
            // Enum.ToObject turns the stored integral value into the enum; for example, a stored 2
            // becomes the member whose value is 2. It throws if the column holds a non-integral
            // value.
            return (EnumType)System.Enum.ToObject(typeof(EnumType), obj.Data[name]);
        }

        public static void CheckNotNull(IObnoDexDatasetObject obj)
        {
            if (obj.Data == null)
            {
                // Every setter and Delete goes through this check, so writes to a null object fail
                // here rather than with a NullReferenceException.
                throw new System.Exception("Ошибка доступа к нулевому объекту.");
            }
        }

        public static void SetEnumProperty<EnumType>(IObnoDexDatasetObject obj, string name, EnumType? value)
            where EnumType : struct
        {
            CheckNotNull(obj);

            if (value != null)
            {
                // The enum is stored as its Int32 value whatever its underlying type, so an
                // underlying value outside the Int32 range overflows.
                obj.Data[name] = System.Convert.ToInt32(value);
            }
            else
            {
                obj.Data[name] = System.DBNull.Value;
            }
        }

        public static string GetStringProperty(IObnoDexDatasetObject obj, string name)
        {
            // Convert.ToString also accepts non-string columns; for example, an integer 5 reads as
            // "5".
            return obj.Data == null || obj.Data.IsNull(name) ? null : System.Convert.ToString(obj.Data[name]);
        }

        public static void SetStringProperty(IObnoDexDatasetObject obj, string name, string value)
        {
            CheckNotNull(obj);
            // The cast to object lets ?? choose between the string and DBNull.Value.
            obj.Data[name] = (object)value ?? System.DBNull.Value;
        }

        public static int? GetNullableIntProperty(IObnoDexDatasetObject obj, string name)
        {
            if (obj.Data == null || obj.Data.IsNull(name))
            {
                return null;
            }
            // Convert accepts other numeric column types, such as Int64 or decimal. It throws
            // OverflowException when the value does not fit in Int32, and the nullable getters
            // below behave the same way.
            return System.Convert.ToInt32(obj.Data[name]);
        }

        public static void SetNullableIntProperty(IObnoDexDatasetObject obj, string name, int? value)
        {
            CheckNotNull(obj);
            if (value != null)
            {
                obj.Data[name] = ((System.Int32)value);
            }
            else
            {
                obj.Data[name] = System.DBNull.Value;
            }
        }

        public static double? GetNullableDoubleProperty(IObnoDexDatasetObject obj, string name)
        {
            if (obj.Data == null || obj.Data.IsNull(name))
            {
                return null;
            }
            return System.Convert.ToDouble(obj.Data[name]);
        }

        public static void SetNullableDoubleProperty(IObnoDexDatasetObject obj, string name, double? value)
        {
            CheckNotNull(obj);
            if (value != null)
            {
                obj.Data[name] = ((System.Double)value);
            }
            else
            {
                obj.Data[name] = System.DBNull.Value;
            }
        }

        public static decimal? GetNullableDecimalProperty(IObnoDexDatasetObject obj, string name)
        {
            if (obj.Data == null || obj.Data.IsNull(name))
            {
                return null;
            }
            return System.Convert.ToDecimal(obj.Data[name]);
        }

        public static void SetNullableDecimalProperty(IObnoDexDatasetObject obj, string name, decimal? value)
        {
            CheckNotNull(obj);
            if (value != null)
            {
                obj.Data[name] = ((System.Decimal)value);
            }
            else
            {
                obj.Data[name] = System.DBNull.Value;
            }
        }

        public static System.DateTime? GetNullableDateTimeProperty(IObnoDexDatasetObject obj, string name)
        {
            if (obj.Data == null || obj.Data.IsNull(name))
            {
                return null;
            }
            return System.Convert.ToDateTime(obj.Data[name]);
        }

        public static void SetNullableDateTimeProperty(IObnoDexDatasetObject obj, string name, System.DateTime? value)
        {
            CheckNotNull(obj);
            if (value != null)
            {
                obj.Data[name] = ((System.DateTime)value);
            }
            else
            {
                obj.Data[name] = System.DBNull.Value;
            }
        }

        public static bool? GetNullableBooleanProperty(IObnoDexDatasetObject obj, string name)
        {
            if (obj.Data == null || obj.Data.IsNull(name))
            {
                return null;
            }
            return System.Convert.ToBoolean(obj.Data[name]);
        }

        public static void SetNullableBooleanProperty(IObnoDexDatasetObject obj, string name, bool? value)
        {
            CheckNotNull(obj);
            if (value != null)
            {
                obj.Data[name] = ((System.Boolean)value);
            }
            else
            {
                obj.Data[name] = System.DBNull.Value;
            }
        }

        public static byte[] GetBinaryProperty(IObnoDexDatasetObject obj, string name)
        {
            if (obj.Data == null || obj.Data.IsNull(name))
            {
                return null;
            }
            // This is a direct cast, so the column must actually hold a byte array.
            return (byte[])obj.Data[name];
        }

        public static void SetBinaryProperty(IObnoDexDatasetObject obj, string name, byte[] value)
        {
            CheckNotNull(obj);
            if (value != null)
            {
                obj.Data[name] = value;
            }
            else
            {
                obj.Data[name] = System.DBNull.Value;
            }
        }

        public static ObnoDexChildList<WrapperType> GetChildList<WrapperType>(
            IObnoDexDatasetObject obj, ObnoDexChildList<WrapperType> cachedChildList)
            where WrapperType : IObnoDexObject
        {
            return null;
        }

        public static bool GetIsNull(IObnoDexDatasetObject obj)
        {
            return (obj.Data == null);
        }

        public static bool GetDeleted(IObnoDexDatasetObject obj)
        {
            // The row must be present. A row deleted right after being added becomes Detached
            // rather than Deleted, so this returns false for it.
            return obj.Data.RowState == DataRowState.Deleted;
        }

        public static string GetId(IObnoDexDatasetObject obj)
        {
            // The id is the first primary key column cast to string, so the table needs a primary
            // key whose first column holds strings.
            return obj.Data != null ? (string)obj.Data[obj.Data.Table.PrimaryKey[0]] : null;
        }

        public static string GetClassName(IObnoDexDatasetObject obj)
        {
            DataTable table = obj.Data != null ? obj.Data.Table : null;
            // The table name serves as the class name, matching the name
            // ObnoDexDatasetSession.GetTable uses to look up the table.
            return table != null ? table.TableName : null;
        }

        public static void Delete(IObnoDexDatasetObject obj)
        {
            CheckNotNull(obj);
            obj.Data.Delete();
        }

        public static string GetToString(IObnoDexDatasetObject obj)
        {
            return obj.Id;
        }

        public static string GetToStringWithViewName(IObnoDexDatasetObject obj, string viewName)
        {
            return GetObjectViewValue(obj, viewName);
        }
    }
}
