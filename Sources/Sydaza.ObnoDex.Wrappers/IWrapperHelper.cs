/*
 * Declares the per-object operations that generated wrapper members delegate to. Each takes the
 * wrapper object first and, for properties, the bound data property name. ConcreteTypeBuilder and
 * its emitters look these methods up by name on the helper type they are given, and they emit
 * calls that pass the wrapper instance. The operations cover null and metadata flags, links and
 * enums, typed values, child lists, the IObnoDexObject members and ToString.
 */
using System;
using Sydaza.ObnoDex;

namespace Sydaza.ObnoDex.Wrappers
{
	/// <summary>
	/// The object parameter is contravariant (in), so a helper for a base wrapper interface can
	/// serve a more derived one.
	/// </summary>
	public interface IWrapperHelper<in ObnoDexObjectInterfaceType>
		where ObnoDexObjectInterfaceType : IObnoDexObject
	{
		#region bool GetPropertyIsNull(ObnoDexObjectInterfaceType obj, string name);

		/// <summary>
		/// Backs properties with the IsNull binding; name is the string literal emitted by
		/// PropertyIsNullEmitter.
		/// </summary>
		bool GetPropertyIsNull(ObnoDexObjectInterfaceType obj, string name);

		#endregion
		#region bool GetPropertyPresentInMetadata(ObnoDexObjectInterfaceType obj, string name);

		/// <summary>
		/// Backs properties with the PresentInMetadata binding, reached from
		/// PropertyPresentInMetadataEmitter.
		/// </summary>
		bool GetPropertyPresentInMetadata(ObnoDexObjectInterfaceType obj, string name);

		#endregion

		//
		// links & enums
		//
		#region WrapperType GetLinkProperty<WrapperType>(ObnoDexObjectInterfaceType obj, string name, WrapperType cachedLink)

		WrapperType GetLinkProperty<WrapperType>(ObnoDexObjectInterfaceType obj, string name, WrapperType cachedLink)
			where WrapperType : class, IObnoDexObject;

		#endregion
		#region void SetLinkProperty<WrapperType>(ObnoDexObjectInterfaceType obj, string name, WrapperType value)

		/// <summary>
		/// The generated setter first stores value in the link's cache field and then calls this
		/// method, so the next GetLinkProperty call receives that value as cachedLink; the
		/// generated getter stores whatever GetLinkProperty returns back into the cache.
		/// </summary>
		void SetLinkProperty<WrapperType>(ObnoDexObjectInterfaceType obj, string name, WrapperType value)
			where WrapperType : IObnoDexObject;

		#endregion
		#region EnumType? GetEnumProperty<EnumType>(ObnoDexObjectInterfaceType obj, string name)

		/// <summary>
		/// EnumType is limited to structs so it can be carried as a nullable value.
		/// </summary>
		EnumType? GetEnumProperty<EnumType>(ObnoDexObjectInterfaceType obj, string name)
			where EnumType : struct;

		#endregion
		#region void SetEnumProperty<EnumType>(ObnoDexObjectInterfaceType obj, string name, EnumType? value)

		void SetEnumProperty<EnumType>(ObnoDexObjectInterfaceType obj, string name, EnumType? value)
			where EnumType : struct;

		#endregion

		//
		// values
		//
		#region string GetStringProperty(ObnoDexObjectInterfaceType obj, string name);

		string GetStringProperty(ObnoDexObjectInterfaceType obj, string name);

		#endregion
		#region void SetStringProperty(ObnoDexObjectInterfaceType obj, string name, string value);

		/// <summary>
		/// The typed Get/Set pairs share the name argument; their suffixes correspond to the names
		/// given to DataPropertyEmitter in ConcreteTypeBuilder: String, NullableInt,
		/// NullableDouble, NullableDecimal, NullableBoolean, NullableDateTime, Binary.
		/// </summary>
		void SetStringProperty(ObnoDexObjectInterfaceType obj, string name, string value);

		#endregion
		#region int? GetNullableIntProperty(ObnoDexObjectInterfaceType obj, string name);

		int? GetNullableIntProperty(ObnoDexObjectInterfaceType obj, string name);

		#endregion
		#region void SetNullableIntProperty(ObnoDexObjectInterfaceType obj, string name, int? value);

		void SetNullableIntProperty(ObnoDexObjectInterfaceType obj, string name, int? value);

		#endregion
		#region double? GetNullableDoubleProperty(ObnoDexObjectInterfaceType obj, string name);

		double? GetNullableDoubleProperty(ObnoDexObjectInterfaceType obj, string name);

		#endregion
		#region void SetNullableDoubleProperty(ObnoDexObjectInterfaceType obj, string name, double? value);

		void SetNullableDoubleProperty(ObnoDexObjectInterfaceType obj, string name, double? value);

		#endregion
		#region decimal? GetNullableDecimalProperty(ObnoDexObjectInterfaceType obj, string name);

		decimal? GetNullableDecimalProperty(ObnoDexObjectInterfaceType obj, string name);

		#endregion
		#region void SetNullableDecimalProperty(ObnoDexObjectInterfaceType obj, string name, decimal? value);

		void SetNullableDecimalProperty(ObnoDexObjectInterfaceType obj, string name, decimal? value);

		#endregion
		#region DateTime? GetNullableDateTimeProperty(ObnoDexObjectInterfaceType obj, string name);

		DateTime? GetNullableDateTimeProperty(ObnoDexObjectInterfaceType obj, string name);

		#endregion
		#region void SetNullableDateTimeProperty(ObnoDexObjectInterfaceType obj, string name, DateTime? value);

		void SetNullableDateTimeProperty(ObnoDexObjectInterfaceType obj, string name, DateTime? value);

		#endregion
		#region bool? GetNullableBooleanProperty(ObnoDexObjectInterfaceType obj, string name);

		bool? GetNullableBooleanProperty(ObnoDexObjectInterfaceType obj, string name);

		#endregion
		#region void SetNullableBooleanProperty(ObnoDexObjectInterfaceType obj, string name, bool? value);

		void SetNullableBooleanProperty(ObnoDexObjectInterfaceType obj, string name, bool? value);

		#endregion
		#region byte[] GetBinaryProperty(ObnoDexObjectInterfaceType obj, string name);

		byte[] GetBinaryProperty(ObnoDexObjectInterfaceType obj, string name);

		#endregion
		#region void SetBinaryProperty(ObnoDexObjectInterfaceType obj, string name, byte[] value);

		void SetBinaryProperty(ObnoDexObjectInterfaceType obj, string name, byte[] value);

		#endregion

		//
		// childs
		//
		#region ObnoDexChildList<WrapperType> GetChildList<WrapperType>(ObnoDexObjectInterfaceType obj, ObnoDexChildList<WrapperType> cachedChildList);

		ObnoDexChildList<WrapperType> GetChildList<WrapperType>(ObnoDexObjectInterfaceType obj, ObnoDexChildList<WrapperType> cachedChildList)
			where WrapperType : IObnoDexObject;

		#endregion

		//
		// IObnoDexObject
		//
		#region bool GetIsNull(ObnoDexObjectInterfaceType obj);

		bool GetIsNull(ObnoDexObjectInterfaceType obj);

		#endregion
		#region bool GetDeleted(ObnoDexObjectInterfaceType obj);

		/// <summary>
		/// Called with the wrapper by the generated Deleted getter.
		/// </summary>
		bool GetDeleted(ObnoDexObjectInterfaceType obj);

		#endregion
		#region string GetId(ObnoDexObjectInterfaceType obj);

		/// <summary>
		/// Called with the wrapper by the generated Id getter.
		/// </summary>
		string GetId(ObnoDexObjectInterfaceType obj);

		#endregion
		#region string GetClassName(ObnoDexObjectInterfaceType obj);

		/// <summary>
		/// Called with the wrapper by the generated ClassName getter.
		/// </summary>
		string GetClassName(ObnoDexObjectInterfaceType obj);

		#endregion
		#region void Delete(ObnoDexObjectInterfaceType obj);

		/// <summary>
		/// The generated Delete method forwards here with only the wrapper instance.
		/// </summary>
		void Delete(ObnoDexObjectInterfaceType obj);

		#endregion
		//
		// object members
		//
		#region string GetToString(ObnoDexObjectInterfaceType obj);

		string GetToString(ObnoDexObjectInterfaceType obj);

		#endregion
		#region string GetToStringWithViewName(ObnoDexObjectInterfaceType obj, string viewName);

		/// <summary>
		/// Receives the view name unchanged from the generated ToString(string).
		/// </summary>
		string GetToStringWithViewName(ObnoDexObjectInterfaceType obj, string viewName);

		#endregion
	}
}
