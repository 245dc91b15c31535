/*
 * Holds one object's values for a session. Storage reads them on first access; FValues keeps the
 * current values and FOriginal the last values read or accepted, and a property counts as modified
 * when the two differ. Every write goes through SetValue and every database value through Fill,
 * both normalizing with ToStored, so comparisons see values of like types. AcceptChanges moves the
 * snapshot forward and RejectChanges restores from it, while IsModified and GetChangedValues tell
 * what to write. Links are stored as DataId and resolved through the session in GetLink, and child
 * lists are cached per child reference.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.Linq;
using Sydaza.InDbs;

namespace Sydaza.ObnoDex.Runtime
{
	/// <summary>
	/// Объект данных сессии. В сессии на класс и id - один экземпляр; значения читаются из базы при первом обращении.
	/// Значение ссылки хранится как DataId, остальных свойств - значением .NET типа свойства, null - пусто.
	/// </summary>
	public partial class DataObject
	{
		private readonly DataSession FSession;
		private readonly DataStorage FStorage;
		private readonly DataId FId;
		/// <summary>
		/// True for an object without an id, and set by SetNotFound when the id has no row; such
		/// objects reject writes.
		/// </summary>
		private bool FIsNull;
		private bool FIsNew;
		private bool FIsDeleted;
		/// <summary>
		/// Set by Fill, SetNotFound and AcceptChanges; until then EnsureLoaded reads the row.
		/// </summary>
		private bool FLoaded;
		private bool FIsError;
		private readonly Dictionary<MetadataProperty, object> FValues = new Dictionary<MetadataProperty, object>();
		/// <summary>
		/// Snapshot of values as read from the database or as last accepted. AcceptChanges replaces
		/// it rather than editing it.
		/// </summary>
		private Dictionary<MetadataProperty, object> FOriginal = new Dictionary<MetadataProperty, object>();
		private readonly Dictionary<MetadataChildRef, DataObjectChildList> FChilds = new Dictionary<MetadataChildRef, DataObjectChildList>();

		/// <summary>Пустой объект без класса.</summary>
		internal DataObject(DataSession session)
		{
			FSession = session;
			FId = DataId.Empty;
			// There is no storage, so Class is null and every accessor that needs a class fails in
			// NeedClass.
			FIsNull = true;
		}

		internal DataObject(DataStorage storage, DataId id, bool isNew)
		{
			FSession = storage.Session;
			FStorage = storage;
			FId = id;
			FIsNull = id.IsEmpty;
			FIsNew = isNew;
			// A new object starts with its id text in FValues but not in FOriginal, so the id
			// property counts as modified.
			if (isNew)
				FValues[Class.IDProperty] = id.ToString();
		}

		public DataSession Session
		{
			get { return FSession; }
		}

		public DataStorage Storage
		{
			get { return FStorage; }
		}

		public MetadataClass Class
		{
			get { return FStorage != null ? FStorage.Class : null; }
		}

		public DataId Id
		{
			get { return FId; }
		}

		public bool IsNull
		{
			get { return FIsNull; }
		}

		public bool IsUntypedNull
		{
			get { return FStorage == null; }
		}

		public bool IsNew
		{
			get { return FIsNew; }
		}

		public bool IsDeleted
		{
			get { return FIsDeleted; }
		}

		/// <summary>Объекта с таким id нет в базе.</summary>
		public bool IsError
		{
			get
			{
				// Reading IsError may load the row, because only loading sets the flag.
				EnsureLoaded();
				return FIsError;
			}
		}

		public DataProperty this[string propertyName]
		{
			get { return this[NeedClass().Properties.Need(propertyName)]; }
		}

		public DataProperty this[MetadataProperty property]
		{
			get { return DataProperty.Create(this, property); }
		}

		public string GetString(string propertyName)
		{
			// The cast throws if the wrapper created for this property is not a StringProperty.
			return ((StringProperty)this[propertyName]).ValueDef(null);
		}

		public int GetInteger(string propertyName)
		{
			return GetTyped(propertyName, 0);
		}

		public double GetDouble(string propertyName)
		{
			return GetTyped(propertyName, 0.0);
		}

		public decimal GetDecimal(string propertyName)
		{
			return GetTyped(propertyName, 0m);
		}

		public DateTime GetDateTime(string propertyName)
		{
			return GetTyped(propertyName, DateTime.MinValue);
		}

		public bool GetBoolean(string propertyName)
		{
			return GetTyped(propertyName, false);
		}

		private T GetTyped<T>(string propertyName, T defaultValue)
		{
			object value = GetValue(NeedClass().Properties.Need(propertyName));
			// An empty value gives the default. Other values convert with the invariant culture: a
			// stored 2.5m read by GetInteger gives 2 and 3.5m gives 4, because decimal-to-int
			// conversion rounds half to even.
			return value == null ? defaultValue : (T)Convert.ChangeType(value, typeof(T), CultureInfo.InvariantCulture);
		}

		public void SetString(string propertyName, string value)
		{
			SetValue(NeedClass().Properties.Need(propertyName), value);
		}

		public void SetInteger(string propertyName, int value)
		{
			SetValue(NeedClass().Properties.Need(propertyName), value);
		}

		public void SetDouble(string propertyName, double value)
		{
			SetValue(NeedClass().Properties.Need(propertyName), value);
		}

		public void SetDecimal(string propertyName, decimal value)
		{
			SetValue(NeedClass().Properties.Need(propertyName), value);
		}

		public void SetDateTime(string propertyName, DateTime value)
		{
			SetValue(NeedClass().Properties.Need(propertyName), value);
		}

		public void SetBoolean(string propertyName, bool value)
		{
			SetValue(NeedClass().Properties.Need(propertyName), value);
		}

		public DataObject GetLink(string propertyName)
		{
			return GetLink(NeedClass().Properties.Need(propertyName));
		}

		public void SetLink(string propertyName, DataObject value)
		{
			SetLink(NeedClass().Properties.Need(propertyName), value);
		}

		public DataObjectChildList GetChilds(string childClassName)
		{
			return GetChilds(NeedClass().Childs.Need(childClassName));
		}

		public DataObjectChildList GetChilds(MetadataChildRef childRef)
		{
			DataObjectChildList result;
			// Each child reference gets one cached list, so repeated calls return the same
			// instance until RejectChanges clears the cache.
			if (!FChilds.TryGetValue(childRef, out result))
				FChilds.Add(childRef, result = new DataObjectChildList(this, childRef));
			return result;
		}

		/// <summary>Прикреплённые файлы объекта.</summary>
		public IEnumerable<FileAttachment> Attachments
		{
			get { return new Sydaza.ObnoDex.Attachments.ObjectAttachments(this); }
		}

		public bool IsPropertyModified(MetadataProperty property)
		{
			// GetValue runs first and loads the row, so GetOriginal sees the database snapshot.
			// object.Equals treats two nulls as equal.
			return !Equals(GetValue(property), GetOriginal(property));
		}

		/// <summary>Помечает объект и его агрегаты (которые ещё ссылаются на него) для удаления при Commit.</summary>
		public void Delete()
		{
			NeedClass();
			// The flag is set before children are visited, so a repeated call returns at once.
			if (FIsDeleted)
				return;
			FIsDeleted = true;
			// Children are enumerated from a copy. Only children whose aggregation link still
			// holds this id are deleted.
			foreach (MetadataChildRef childRef in Class.Childs)
				foreach (DataObject child in GetChilds(childRef).ToArray())
					if (FId.Equals(child.GetValue(childRef.AggregationRef.Association.Property)))
						child.Delete();
		}

		public bool SameObject(DataObject obj)
		{
			return SameObjects(this, obj);
		}

		/// <summary>Объект есть: не null, не пустой и найден в базе.</summary>
		public static bool Assigned(DataObject obj)
		{
			return obj != null && !obj.IsNull && !obj.IsError;
		}

		/// <summary>Один и тот же объект; все пустые объекты равны между собой.</summary>
		public static bool SameObjects(DataObject a, DataObject b)
		{
			// If either side is missing, the result is true only when both are; for example, a
			// typed null and a null reference count as the same.
			if (!Assigned(a) || !Assigned(b))
				return !Assigned(a) && !Assigned(b);
			return a == b || (a.Class == b.Class && a.Id == b.Id);
		}

		/// <summary>Ссылка на объект строкой "id:класс" (см. DataSession.GetObjectFromRef).</summary>
		public static string GetObjectRef(DataObject obj)
		{
			return Assigned(obj) ? obj.Id + ":" + obj.Class.Name : "";
		}

		public override int GetHashCode()
		{
			return FId.GetHashCode();
		}

		#region Значения

		private MetadataClass NeedClass()
		{
			if (IsUntypedNull)
				throw new ObnoDexException("Обращение к свойствам пустого объекта без класса.");
			return Class;
		}

		internal void EnsureLoaded()
		{
			// New and null objects have no row to read, and loaded objects are not read again.
			if (!FLoaded && !FIsNew && !FIsNull)
				FStorage.Load(this);
		}

		internal object GetValue(MetadataProperty property)
		{
			EnsureLoaded();
			// A property absent from FValues reads as null, meaning empty.
			return Find(FValues, property);
		}

		internal object GetOriginal(MetadataProperty property)
		{
			// This does not load; callers that need the database snapshot call GetValue first.
			return Find(FOriginal, property);
		}

		private static object Find(Dictionary<MetadataProperty, object> values, MetadataProperty property)
		{
			object value;
			values.TryGetValue(property, out value);
			return value;
		}

		internal void SetValue(MetadataProperty property, object value)
		{
			if (FIsNull)
				throw new ObnoDexException(string.Format("Нельзя изменить свойство \"{0}\" пустого объекта.", property.Name));
			if (property.IsId)
				throw new ObnoDexException("Нельзя изменить идентификатор объекта.");
			// Loading before the write matters. A first load that ran later would call Fill while
			// FLoaded is false and overwrite the new value.
			EnsureLoaded();
			FValues[property] = ToStored(property, value);
		}

		internal DataObject GetLink(MetadataProperty property)
		{
			DataId id = (DataId)GetValue(property);
			// If no class can be chosen, an untyped null is returned even when an id is stored.
			MetadataClass refClass = GetLinkClass(property);
			if (refClass == null)
				return FSession.UntypedNullObject;
			// A stored null id gives the class's NullObject; otherwise the session resolves the
			// id.
			return id == null ? FSession[refClass].NullObject : FSession[refClass][id];
		}

		internal void SetLink(MetadataProperty property, DataObject value)
		{
			// Null, empty and not-found objects clear the link.
			if (!Assigned(value))
			{
				SetValue(property, null);
				return;
			}
			MetadataAssociationRef reference = property.Association.Refs.Find(value.Class);
			if (reference == null)
				throw new ObnoDexException(string.Format("Свойство \"{0}\" не может ссылаться на объект класса \"{1}\".", property.Name, value.Class.Name));
			// The selector is written first, with the ref's value, so GetLinkClass later resolves
			// to this same class.
			if (property.Association.Selector != null)
				SetValue(property.Association.Selector, reference.SelectorValue);
			SetValue(property, value.Id);
		}

		/// <summary>Класс, на который указывает ссылка: по селектору, если он есть, иначе единственный.</summary>
		private MetadataClass GetLinkClass(MetadataProperty property)
		{
			MetadataAssociation association = property.Association;
			// Without a selector, the association must have exactly one ref. With a selector, the
			// current selector value picks the ref, and no match gives null.
			MetadataAssociationRef reference = association.Selector == null
				? (association.Refs.Count == 1 ? association.Refs[0] : null)
				: association.Refs.FindBySelectorValue(GetValue(association.Selector));
			return reference != null ? reference.RefClass : null;
		}

		internal static TypeCode ValueTypeCode(MetadataProperty property)
		{
			return InDbUtils.DataTypeToTypeCode(property.DataType);
		}

		/// <summary>Значение к виду хранения: ссылка - DataId, иначе тип свойства; пусто - null.</summary>
		internal static object ToStored(MetadataProperty property, object value)
		{
			if (value == null || value is DBNull)
				return null;
			if (property.IsLink)
			{
				// A link accepts a DataId, a DataObject or any value as id text, and an empty id
				// is stored as null.
				DataId id = value as DataId ?? (value is DataObject ? ((DataObject)value).Id : new DataId(value.ToString()));
				return id.IsEmpty ? null : id;
			}
			TypeCode typeCode = ValueTypeCode(property);
			// Types mapped to Object, such as the binary group and Var, are kept unchanged.
			if (typeCode == TypeCode.Object)
				return value;
			// Example: an integer property given "42" stores Int32 42, and an integer 1 (as
			// InDbCommand writes a bool) converts to true for a Bool property. A value that cannot
			// convert throws.
			return Convert.ChangeType(value, typeCode, CultureInfo.InvariantCulture);
		}

		/// <summary>Значения из строки базы; изменённые в сессии свойства не затираются.</summary>
		internal void Fill(IDataRecord record)
		{
			for (int i = 0; i < record.FieldCount; i++)
			{
				// Columns without a matching property are skipped.
				MetadataProperty property = FStorage.FindFieldProperty(record.GetName(i));
				if (property == null)
					continue;
				object value = ToStored(property, record.GetValue(i));
				// On the first load every value is taken. On a reload, only values still equal to
				// their original are replaced, while the original is always updated. Example:
				// original A is set to B and a reload reads C; the value stays B and the original
				// becomes C, so the property is still modified.
				if (!FLoaded || Equals(Find(FValues, property), GetOriginal(property)))
					FValues[property] = value;
				FOriginal[property] = value;
			}
			FLoaded = true;
			FIsError = false;
		}

		/// <summary>Строки нет в базе: объект ошибочный и пустой (QueryObject по неизвестному id).</summary>
		internal void SetNotFound()
		{
			// FIsNull makes later writes throw and makes Assigned return false.
			FLoaded = true;
			FIsError = true;
			FIsNull = true;
		}

		/// <summary>Есть что записать: объект новый или удалённый (но не то и другое сразу) или его значения изменены.</summary>
		internal bool IsModified
		{
			get
			{
				// An object both created and deleted in this session needs no write; one that is
				// only new or only deleted does.
				if (FIsNew || FIsDeleted)
					return FIsNew != FIsDeleted;
				foreach (KeyValuePair<MetadataProperty, object> pair in FValues)
					if (!Equals(pair.Value, GetOriginal(pair.Key)))
						return true;
				return false;
			}
		}

		/// <summary>Значения полей для записи в базу: все (новый объект) или изменённые.</summary>
		internal IEnumerable<KeyValuePair<MetadataProperty, object>> GetChangedValues(bool all)
		{
			// The sequence is evaluated lazily, so the comparison and any load happen when the
			// caller iterates. Properties that were never set yield null.
			foreach (MetadataProperty property in FStorage.StoredProperties)
				if (all || IsPropertyModified(property))
					yield return new KeyValuePair<MetadataProperty, object>(property, Find(FValues, property));
		}

		internal void AcceptChanges()
		{
			// An existing object that was never loaded stays lazy, so its first read still goes to
			// the database.
			if (!FLoaded && !FIsNew)
				return;
			FIsNew = false;
			FLoaded = true;
			// FOriginal is a copy, so later edits to FValues leave it unchanged; FIsDeleted is
			// left as it is.
			FOriginal = new Dictionary<MetadataProperty, object>(FValues);
		}

		internal void RejectChanges()
		{
			// Undoes deletion and every value edit. FIsNew stays as it is, and child lists are
			// dropped so they are rebuilt on next access.
			FIsDeleted = false;
			FValues.Clear();
			foreach (KeyValuePair<MetadataProperty, object> pair in FOriginal)
				FValues.Add(pair.Key, pair.Value);
			FChilds.Clear();
		}

		#endregion
	}
}
