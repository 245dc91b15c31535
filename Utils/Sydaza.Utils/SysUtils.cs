/*
 * Static helpers for paths, files and serialization. The path helpers all build on
 * EndsWithPathSeparator. DetectTextFileEncoding calls IsFileStartsWith once per candidate
 * encoding, which reopens the file each time. ChainSelector can attach a SilentSurrogateSelector
 * to a formatter, so that objects are filled from serialized entries and names the type lacks are
 * ignored.
 */
using System;
using System.Collections;
using System.IO;
using System.Reflection;
using System.Text;
using System.Runtime.Serialization;

namespace Sydaza.Utils
{
	public class SysUtils
	{
		/// <summary>
		/// The last write time is returned as an OLE Automation date, with whole days as the
		/// integer part and the time of day as the fraction, so a later write gives a larger
		/// number.
		/// </summary>
		public static double GetFileVersion(string fileName)
		{
			return File.GetLastWriteTime(fileName).ToOADate();
		}

		public static bool EndsWithPathSeparator(string path)
		{
			// An empty path gives len -1 and returns false. Only the last character is compared,
			// against both separators.
			int len = path.Length - 1;
			return (len >= 0) && ((path[len] == Path.DirectorySeparatorChar) || (path[len] == Path.AltDirectorySeparatorChar));
		}

		public static string ExcludeTrailingPathSeparator(string path)
		{
			// Only one separator is removed, so "a//" becomes "a/".
			return EndsWithPathSeparator(path) ? path.Substring(0, path.Length - 1) : path;
		}

		public static string IncludeTrailingPathSeparator(string path)
		{
			// The primary separator is appended. A path that already ends in the alternate
			// separator is returned unchanged.
			return EndsWithPathSeparator(path) ? path : path + Path.DirectorySeparatorChar;
		}

		public static void ChainSelector(IFormatter formatter, ISurrogateSelector selector)
		{
			// If a selector already exists, the new one is chained to it and the existing one
			// stays in place. Otherwise the new one becomes the formatter's selector.
			if(formatter.SurrogateSelector != null)
				formatter.SurrogateSelector.ChainSelector(selector);
			else
				formatter.SurrogateSelector = selector;
		}

		/// <summary>
		/// GetObjectData throws, so this selector can only be used for reading. A formatter that
		/// writes will fail on every type this selector handles.
		/// </summary>
		public class SilentSurrogateSelector : SurrogateSelector, ISerializationSurrogate
		{
			public override ISerializationSurrogate GetSurrogate(Type type, StreamingContext context, out ISurrogateSelector selector)
			{
				// Types implementing ISerializable go to the base lookup. Every other type gets
				// this object as both the surrogate and the selector that was found.
				foreach(Type inf in type.GetInterfaces())
					if(inf == typeof(ISerializable)) return base.GetSurrogate(type, context, out selector);
				selector = this;
				return this;
			}

			public void GetObjectData(object obj, SerializationInfo info, StreamingContext context)
			{
				throw new NotSupportedException();
			}

			public object SetObjectData(object obj, SerializationInfo info, StreamingContext context, ISurrogateSelector selector)
			{
				Type objType = obj.GetType();
				if(info == null) return obj;
				Hashtable h = new Hashtable();
				// Members are indexed by name so entries can be matched. Entries with no matching
				// member are skipped, and members with no entry keep their current values.
				foreach(MemberInfo mi in FormatterServices.GetSerializableMembers(objType))
					h.Add(mi.Name, mi);
				foreach(SerializationEntry se in info)
				{
					MemberInfo mi = (MemberInfo)h[se.Name];
					if(mi == null) continue;
					if(mi is PropertyInfo) ((PropertyInfo)mi).SetValue(obj, se.Value, null);
					else
					{
						FieldInfo fi = (FieldInfo)mi;
						try
						{
							object val = se.Value;
							// A value whose type differs from the field's is converted, e.g. an
							// Int32 entry into an Int64 field. Null is assigned as is.
							if(val != null && !fi.FieldType.IsInstanceOfType(val))
								val = Convert.ChangeType(val, fi.FieldType);
							fi.SetValue(obj, val);
						}
						catch(Exception e)
						{
							string fieldValueStr = "<undefined value>";
							if(se.Value != null)
								fieldValueStr = string.Format("({0}){1}", se.Value.GetType(), se.Value.ToString());
							// A failed conversion or assignment is rethrown with the field type,
							// object type, field name and value in the message, and the original
							// exception as the inner one.
							throw new Exception(string.Format("Невозможно присвоить ({0}){1}.{2} = {3}", fi.FieldType.Name, objType.ToString(), fi.Name, fieldValueStr), e);
						}
					}
				}
				return obj;
			}
		}

		#region Method IsFileStartsWith

		public static bool IsFileStartsWith(byte[] preamble, string filePath)
		{
			// An empty preamble never matches, so an encoding without a byte-order mark is never
			// detected.
			if(preamble.Length == 0)
			{
				return false;
			}
			using(Stream stream = File.OpenRead(filePath))
			{
				byte[] filePreamble = new byte[preamble.Length];
				// Reading fewer bytes than the preamble, as with a shorter file, counts as no
				// match.
				int res = stream.Read(filePreamble, 0, preamble.Length);
				if(res != preamble.Length)
				{
					return false;
				}
				for(int i = 0; i < preamble.Length; ++i)
				{
					if(filePreamble[i] != preamble[i])
					{
						return false;
					}
				}
				return true;
			}
		}

		public static Encoding DetectTextFileEncoding(string filePath)
		{
			// Order matters here: the UTF-16 little-endian mark is a prefix of the UTF-32
			// little-endian mark, so UTF-32 is tested before Encoding.Unicode.
			if(IsFileStartsWith(Encoding.UTF8.GetPreamble(), filePath))
			{
				return Encoding.UTF8;
			}
			if(IsFileStartsWith(Encoding.UTF32.GetPreamble(), filePath))
			{
				return Encoding.UTF32;
			}
			if(IsFileStartsWith(Encoding.Unicode.GetPreamble(), filePath))
			{
				return Encoding.Unicode;
			}
			if(IsFileStartsWith(Encoding.BigEndianUnicode.GetPreamble(), filePath))
			{
				return Encoding.BigEndianUnicode;
			}
			if(IsFileStartsWith(Encoding.UTF7.GetPreamble(), filePath))
			{
				return Encoding.UTF7;
			}
			return Encoding.Default;
		}

		#endregion Method IsFileStartsWith

		#region Static method OpenExclusivelyForAppend

		public static FileStream OpenExclusivelyForAppend(string fileName, TimeSpan waitTime)
		{
			DateTime end = DateTime.Now + waitTime;
			while(true)
			{
				try
				{
					// FileShare.Read lets others read the file but blocks other writers. A missing
					// file is created, and the position moves to the end so that writes append.
					FileStream fs = File.Open(fileName, FileMode.OpenOrCreate, FileAccess.Write, FileShare.Read);
					fs.Position = fs.Length;
					return fs;
				}
				catch(IOException)
				{
					// Each IOException triggers a retry every 10 ms until waitTime has passed,
					// then the last exception is rethrown. With one second that is about a hundred
					// attempts. Other exception types propagate at once.
					if(DateTime.Now >= end)
					{
						throw;
					}
					System.Threading.Thread.Sleep(10);
				}
			}
		}

		#endregion Static method OpenExclusivelyForAppend
	}
}
