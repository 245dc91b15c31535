/*
 * Converts identifiers between two forms. The full form is an identifier-space GUID in braces
 * followed by a decimal number. The short form is 12 hex characters: a 4-digit space alias plus an
 * 8-digit number. The table of identifier spaces is read from the Ingeo database on first use and
 * cached for the manager's lifetime. GetLocalId and GetGlobalId return any string already in the
 * target form unchanged, so callers can normalize an identifier without knowing which form they
 * hold.
 */
using System;
using System.Collections.Generic;
using Ingeo;

namespace ObnoDex.Spatial
{
	class IdSpace
	{
		public readonly string GlobalId;
		public readonly int LocalId;

		public IdSpace(string globalId, int localId)
		{
			GlobalId = globalId;
			LocalId = localId;
		}
	}

	class IdManager
	{
		private IIngeoDb FIngeoDb;
		private List<IdSpace> FIdSpaces = null;

		public IdManager(IIngeoDb ingeoDb)
		{
			FIngeoDb = ingeoDb;
		}

		/// <summary>
		/// Built once from IDSpaces, which is read as an array of two-element rows: element 0 is
		/// the local alias and element 1 is the GUID. Changes made in the database after the first
		/// read are not seen.
		/// </summary>
		private List<IdSpace> IdSpaces
		{
			get 
			{
				if (FIdSpaces == null)
				{
					List<IdSpace> spaces = new List<IdSpace>();
					foreach (object[] o in (object[])FIngeoDb.IDSpaces)
					{
						spaces.Add(new IdSpace((string)o[1], (int)o[0]));
					}

					FIdSpaces = spaces;
				}

				return FIdSpaces;
			}
		}

		/// <summary>
		/// Linear, case-insensitive search in which the first match wins; returns null when no
		/// space has this GUID.
		/// </summary>
		private IdSpace FindIdSpace(string idSpaceGuid)
		{
			for (int i = 0; i < IdSpaces.Count; i++)
			{
				IdSpace idSpace = IdSpaces[i];
				if (String.Equals(idSpace.GlobalId, idSpaceGuid, StringComparison.InvariantCultureIgnoreCase))
				{
					return idSpace;
				}
			}

			return null;
		}

		private IdSpace FindIdSpace(int idSpaceLocalId)
		{
			for (int i = 0; i < IdSpaces.Count; i++)
			{
				IdSpace idSpace = IdSpaces[i];
				if (idSpace.LocalId == idSpaceLocalId)
				{
					return idSpace;
				}
			}

			return null;
		}

		/// <summary>
		/// Splits at the first closing brace, so "{A}17" gives "{A}" and 17. Returns false when
		/// there is no brace or when the text after it is not a number.
		/// </summary>
		private bool TryParseGlobalId(string globalId, out string idSpaceGuid, out int idNumber)
		{
			idSpaceGuid = String.Empty;
			idNumber = 0;

			int pos = globalId.IndexOf('}');
			if (pos == -1)
			{
				return false;
			}
			else
			{
				idSpaceGuid = globalId.Substring(0, pos + 1);
				return Int32.TryParse(globalId.Substring(pos + 1), out idNumber);
			}
		}

		/// <summary>
		/// Null, empty and already-braced strings come back unchanged, while "abc" becomes "{abc}".
		/// </summary>
		internal string EnsureBrackets(string s)
		{
			if (
				String.IsNullOrEmpty(s) ||
				(s.Length >= 2 &&
				s[0] == '{' &&
				s[s.Length - 1] == '}')
			) {
				return s;
			}

			return '{' + s + '}';
		}

		/// <summary>
		/// Any 12-character string is taken as already short. For example, space alias 3 and number
		/// 255 give "0003000000FF". Throws when the string cannot be parsed or its GUID is not
		/// registered.
		/// </summary>
		internal string GetLocalId(string globalOrLocalId)
		{
			if (String.IsNullOrEmpty(globalOrLocalId) || globalOrLocalId.Length == 12)
				return globalOrLocalId;

			string idSpaceGuid;
			int idNumber;

			if (!TryParseGlobalId(globalOrLocalId, out idSpaceGuid, out idNumber))
				throw new Exception(String.Format("Ошибка преобразования идентификатора из полной формы в сокращенную: строка \"{0}\" не является полной формой идентификатора.", globalOrLocalId));

			IdSpace idSpace = FindIdSpace(idSpaceGuid);
			if (idSpace != null)
			{
				return String.Format("{0:X4}{1:X8}", idSpace.LocalId, idNumber);
			}

			throw new Exception(String.Format("Ошибка преобразования идентификатора из полной формы в сокращенную: пространство идентификаторов\"{0}\" не зарегистрировано в базе данных ИнГео.", idSpaceGuid));
		}

		/// <summary>
		/// Only 12-character strings are converted, and any other string, such as a full
		/// identifier, is returned as is. "0003000000FF" gives the braced GUID of alias 3 followed
		/// by "255". Throws when the alias is unknown.
		/// </summary>
		internal string GetGlobalId(string globalOrLocalId)
		{
			if (String.IsNullOrEmpty(globalOrLocalId) || globalOrLocalId.Length != 12)
				return globalOrLocalId;

			int idSpaceLocalId = Int32.Parse(globalOrLocalId.Substring(0, 4), System.Globalization.NumberStyles.AllowHexSpecifier);
			IdSpace idSpace = FindIdSpace(idSpaceLocalId);
			if (idSpace != null)
			{
				int idNumber = Int32.Parse(globalOrLocalId.Substring(4), System.Globalization.NumberStyles.AllowHexSpecifier);
				return EnsureBrackets(idSpace.GlobalId) + idNumber.ToString();
			}

			throw new Exception(String.Format("Ошибка преобразования идентификатора из сокращенной формы в полную: псевдоним пространства идентификаторов \"{0}\" не зарегистрирован в базе данных ИнГео.", idSpaceLocalId));
		}
	}
}
