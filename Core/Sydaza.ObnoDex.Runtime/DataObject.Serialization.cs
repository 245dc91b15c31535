/*
 * Serializes DataObject references as DataObjectRef records holding the class name and id, and
 * turns them back into objects of a given session on deserialization. Both surrogates derive from
 * Surrogate, which acts as its own ISurrogateSelector for one type and its subclasses and hands
 * every other type to a chained selector. The writing surrogate implements only GetObjectData and
 * the reading one only SetObjectData; the other direction throws NotSupportedException, so each is
 * installed on its own side.
 */
using System;
using System.Runtime.Serialization;

namespace Sydaza.ObnoDex.Runtime
{
	public partial class DataObject
	{
		/// <summary>Пишет объекты данных как DataObjectRef (класс и id; у пустого объекта - пустые строки).</summary>
		public class SerializationSurrogate : Surrogate
		{
			public SerializationSurrogate()
				: base(typeof(DataObject))
			{
			}

			public override void GetObjectData(object obj, SerializationInfo info, StreamingContext context)
			{
				DataObject dataObject = (DataObject)obj;
				info.SetType(typeof(DataObjectRef));
				// An untyped null writes an empty class name, which reading maps back to the
				// session's UntypedNullObject.
				info.AddValue("Class", dataObject.IsUntypedNull ? "" : dataObject.Class.Name);
				info.AddValue("Id", dataObject.Id.ToString());
			}
		}

		/// <summary>Читает DataObjectRef как объект сессии.</summary>
		public class DeserializationSurrogate : Surrogate
		{
			private readonly DataSession FSession;

			public DeserializationSurrogate(DataSession session)
				: base(typeof(DataObjectRef))
			{
				FSession = session;
			}

			public override object SetObjectData(object obj, SerializationInfo info, StreamingContext context, ISurrogateSelector selector)
			{
				string className = info.GetString("Class");
				// Otherwise the reference is resolved through the session by class name and id, so
				// it yields that session's object and not a fresh copy.
				return string.IsNullOrEmpty(className) ? FSession.UntypedNullObject : FSession[className][new DataId(info.GetString("Id"))];
			}
		}

		/// <summary>Селектор, отдающий себя как суррогат для одного типа (и его наследников).</summary>
		public abstract class Surrogate : ISurrogateSelector, ISerializationSurrogate
		{
			private readonly Type FType;
			private ISurrogateSelector FNext;

			protected Surrogate(Type type)
			{
				FType = type;
			}

			public void ChainSelector(ISurrogateSelector selector)
			{
				FNext = selector;
			}

			public ISurrogateSelector GetNextSelector()
			{
				return FNext;
			}

			public ISerializationSurrogate GetSurrogate(Type type, StreamingContext context, out ISurrogateSelector selector)
			{
				selector = this;
				// IsAssignableFrom lets subclasses of the target type use the same surrogate.
				if (FType.IsAssignableFrom(type))
					return this;
				selector = null;
				return FNext != null ? FNext.GetSurrogate(type, context, out selector) : null;
			}

			public virtual void GetObjectData(object obj, SerializationInfo info, StreamingContext context)
			{
				throw new NotSupportedException();
			}

			public virtual object SetObjectData(object obj, SerializationInfo info, StreamingContext context, ISurrogateSelector selector)
			{
				throw new NotSupportedException();
			}
		}
	}
}
