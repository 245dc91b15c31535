/*
 * Writes an object graph to XML as a flat list of Object elements and rebuilds the graph from
 * them. Serialize walks the graph from the root and gives each distinct object an index, which
 * becomes its Id. Each member is written either as typed text or as an Id reference. Deserialize
 * runs two passes over the same nodes: it first creates an empty instance per node so every Id
 * resolves, then fills members from the last node to the first, then runs deserialization
 * callbacks. The root is index 0.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.Serialization;
using System.Xml;
using Sydaza.Utils;

namespace Sydaza
{
	public class Serializer
	{
		/// <summary>
		/// Objects in graph order; each object's position is its Id in the XML.
		/// </summary>
		private readonly List<object> FObjects = new List<object>();
		/// <summary>
		/// Runs parallel to FObjects and holds each object's member entries, with null for arrays.
		/// </summary>
		private readonly List<SerializationInfo> FInfos = new List<SerializationInfo>();
		private readonly StreamingContext FContext = default(StreamingContext);
		/// <summary>
		/// Cache of resolved type names; only names that were found are stored.
		/// </summary>
		private readonly Dictionary<string, Type> FTypes = new Dictionary<string, Type>();

		private Serializer()
		{
		}

		/// <summary>
		/// TypeCode.Object marks a type that is written by reference. Strings, DateTime and enums
		/// (which report their underlying code) are written as text.
		/// </summary>
		private static bool IsObject(Type type)
		{
			return Type.GetTypeCode(type) == TypeCode.Object;
		}

		private static bool IsPrimitive(Type type)
		{
			return Type.GetTypeCode(type) != TypeCode.Object;
		}

		private void GetObjectData(object obj, SerializationInfo info)
		{
			// For types that are not ISerializable, each field from GetFields that is not marked
			// NonSerialized is added with its declared type. A field whose declared type is not
			// serializable throws.
			if(obj is ISerializable)
			{
				((ISerializable)obj).GetObjectData(info, FContext);
				return;
			}
			foreach(FieldInfo fi in obj.GetType().GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic))
			{
				if(fi.IsNotSerialized) continue;
				if(!fi.FieldType.IsSerializable)
					throw new Exception(string.Format("Type \"{0}\" is not serializable", fi.FieldType.FullName));
				info.AddValue(fi.Name, fi.GetValue(obj), fi.FieldType);
			}
		}

		private void AddObjectToGraph(object obj)
		{
			// Contains uses Equals, so distinct objects that compare equal share one entry and one
			// Id.
			if(obj == null || FObjects.Contains(obj)) return;
			Type objType = obj.GetType();
			// The object is added before recursing, so cycles stop at Contains and a parent gets a
			// lower index than what it first reaches. Example: root 0, its first referenced object
			// 1, and that object's first child 2.
			FObjects.Add(obj);
			if(objType.IsArray)
			{
				// The null keeps FInfos aligned with FObjects. Elements are only walked when the
				// element type is not primitive.
				FInfos.Add(null);
				if(IsObject(objType.GetElementType()))
				{
					foreach(object item in (Array)obj)
						if(item != null && IsObject(item.GetType()))
							AddObjectToGraph(item);
				}
			}
			else
			{
				SerializationInfo info = new SerializationInfo(objType, new FormatterConverter());
				// The info is added before recursion so that it takes the same index as obj.
				FInfos.Add(info);
				GetObjectData(obj, info);
				foreach(SerializationEntry se in info)
					if(se.Value != null && IsObject(se.Value.GetType()))
						AddObjectToGraph(se.Value);
			}
		}

		private string GetId(object obj)
		{
			return FObjects.IndexOf(obj).ToString();
		}

		private static void SavePrimitiveMember(XmlNode memberNode, Type memberType, object memberValue)
		{
			XmlUtils.SetAttr(memberNode, "Type", memberType.FullName);
			memberNode.InnerText = XStrUtils.ToXStr(memberValue);
		}

		private void SaveMember(XmlNode memberNode, Type memberType, object memberValue)
		{
			// A primitive declared type is written as is. Null keeps the declared type and gets no
			// Id, so it loads back as null. A primitive value in an object-typed member, such as
			// an int, records its runtime type so it can be parsed. Anything else becomes an Id
			// reference.
			if(IsPrimitive(memberType))
				SavePrimitiveMember(memberNode, memberType, memberValue);
			else if(memberValue == null)
				SavePrimitiveMember(memberNode, memberType, null);
			else if(IsPrimitive(memberValue.GetType()))
				SavePrimitiveMember(memberNode, memberValue.GetType(), memberValue);
			else
				XmlUtils.SetAttr(memberNode, "Id", GetId(memberValue));
		}

		private void Save(XmlNode node)
		{
			for(int i = 0; i < FObjects.Count; i++)
			{
				object obj = FObjects[i];
				Type objType = obj.GetType();
				XmlNode objNode = XmlUtils.AppendElement(node, "Object");
				XmlUtils.SetAttr(objNode, "Id", i.ToString());
				XmlUtils.SetAttr(objNode, "Type", objType.FullName);
				if(objType.IsArray)
				{
					Type elementType = objType.GetElementType();
					foreach(object item in (Array)obj)
						SaveMember(XmlUtils.AppendElement(objNode, "Item"), elementType, item);
				}
				else
				{
					// Each entry becomes a child element named after the member.
					foreach(SerializationEntry se in FInfos[i])
						SaveMember(XmlUtils.AppendElement(objNode, se.Name), se.ObjectType, se.Value);
				}
			}
		}

		public static void Serialize(object obj, XmlNode node)
		{
			Serializer serializer = new Serializer();
			// A null root adds nothing, so nothing is written and Deserialize returns null.
			serializer.AddObjectToGraph(obj);
			serializer.Save(node);
		}

		public static object Deserialize(XmlNode node)
		{
			Serializer serializer = new Serializer();
			serializer.Load(node);
			return serializer.FObjects.Count > 0 ? serializer.FObjects[0] : null;
		}

		private Type FindType(string typeName)
		{
			if(typeName == string.Empty) return null;
			Type type;
			if(FTypes.TryGetValue(typeName, out type) && type != null) return type;
			// Loaded assemblies are searched by full name and the first match wins. Misses are not
			// cached, so each one repeats the scan.
			foreach(Assembly assembly in AppDomain.CurrentDomain.GetAssemblies())
			{
				Type t = assembly.GetType(typeName);
				if(t != null)
				{
					FTypes[typeName] = t;
					return t;
				}
			}
			return null;
		}

		private void CreateObjectGraph(XmlNodeList objNodes)
		{
			for(int i = 0; i < objNodes.Count; i++)
			{
				XmlNode objNode = objNodes[i];
				Type objType = FindType(XmlUtils.GetAttr(objNode, "Type"));
				object obj = null;
				// An unresolved type still adds a null entry, which keeps later positions equal to
				// their Ids. GetUninitializedObject runs no constructor or field initializer.
				if(objType != null)
				{
					if(objType.IsArray)
						obj = Array.CreateInstance(objType.GetElementType(), objNode.SelectNodes("Item").Count);
					else
						obj = FormatterServices.GetUninitializedObject(objType);
				}
				FObjects.Add(obj);
			}
		}

		private void LoadMember(XmlNode memberNode, out Type memberType, out object memberValue)
		{
			string typeName = XmlUtils.GetAttr(memberNode, "Type");
			string id = XmlUtils.GetAttr(memberNode, "Id");
			memberType = FindType(typeName);
			memberValue = null;
			// An Id takes precedence and gives the referenced object and its runtime type. Without
			// an Id, only primitive types are parsed. A non-primitive or unresolved type yields
			// null.
			if(id != string.Empty)
			{
				memberValue = FObjects[int.Parse(id)];
				if(memberValue != null) memberType = memberValue.GetType();
			}
			else if(memberType != null && IsPrimitive(memberType))
			{
				memberValue = XStrUtils.ToObject(memberNode.InnerText, Type.GetTypeCode(memberType));
			}
		}

		private void DeserializeObjects(XmlNodeList objNodes)
		{
			// с конца: структура заполняется раньше, чем копируется в члены ссылающегося на неё объекта
			for(int i = FObjects.Count - 1; i >= 0; i--)
			{
				// AddObjectToGraph numbers a parent before what it references, so walking down
				// from the highest index fills referenced values first.
				object obj = FObjects[i];
				if(obj == null) continue;
				XmlNode objNode = objNodes[i];
				Type objType = obj.GetType();
				if(objType.IsArray)
				{
					XmlNodeList itemNodes = objNode.SelectNodes("Item");
					Array array = (Array)obj;
					for(int j = 0; j < itemNodes.Count; j++)
					{
						Type itemType;
						object itemValue;
						LoadMember(itemNodes[j], out itemType, out itemValue);
						array.SetValue(itemValue, j);
					}
				}
				else
				{
					SerializationInfo info = new SerializationInfo(objType, new FormatterConverter());
					foreach(XmlNode memberNode in objNode.SelectNodes("*"))
					{
						Type memberType;
						object memberValue;
						LoadMember(memberNode, out memberType, out memberValue);
						info.AddValue(memberNode.Name, memberValue, memberType);
					}
					// An ISerializable object has its deserialization constructor invoked on the
					// existing instance. Other objects get each serializable field set through
					// GetValue, which converts the value to the field type and throws if the field
					// has no element.
					if(obj is ISerializable)
						objType.GetConstructor(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, new Type[] { typeof(SerializationInfo), typeof(StreamingContext) }, null).Invoke(obj, new object[] { info, FContext });
					else
						foreach(FieldInfo fi in objType.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic))
							if(!fi.IsNotSerialized) fi.SetValue(obj, info.GetValue(fi.Name, fi.FieldType));
				}
			}
		}

		public void Load(XmlNode node)
		{
			// All instances must exist before any member is filled. Callbacks run only after every
			// object is filled, in Id order, with null as the sender.
			XmlNodeList objNodes = node.SelectNodes("Object");
			FObjects.Clear();
			FInfos.Clear();
			CreateObjectGraph(objNodes);
			DeserializeObjects(objNodes);
			foreach(object obj in FObjects)
				if(obj is IDeserializationCallback) ((IDeserializationCallback)obj).OnDeserialization(null);
		}
	}
}
