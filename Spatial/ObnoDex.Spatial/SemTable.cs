/*
 * Describes a semantic table of an Ingeo layer together with its fields. SemTable copies its
 * full-form identifier, database table name and caption at construction. Its field list is built
 * from the table's field infos on first access to Fields or a Find method, then cached. SemField
 * only takes a snapshot of a field's database name and caption.
 */
using System;
using System.Collections.Generic;

namespace ObnoDex.Spatial
{
	public class SemField
	{
		private readonly string FDbFieldName;
		private readonly string FCaption;

		internal SemField(Ingeo.IIngeoSemFieldInfo fieldInfo)
		{
			FDbFieldName = fieldInfo.FieldName;
			FCaption = fieldInfo.Caption;
		}

		#region Публикуемые свойства

		public string DbFieldName { get { return FDbFieldName; } }
		public string Caption { get { return FCaption; } }

		#endregion
	}

	public class SemTable
	{
		private readonly SpatialSession FSession;
		private readonly Ingeo.IIngeoSemTable FIngeoSemTable;
		private readonly string FDbTableName;
		private readonly string FCaption;
		private SemField[] FFields;
		public readonly string Id;

		internal SemTable(SpatialSession session, Ingeo.IIngeoSemTable ingeoSemTable)
		{
			FSession = session;
			FIngeoSemTable = ingeoSemTable;
			Id = FSession.GetGlobalId(ingeoSemTable.ID);
			FDbTableName = ingeoSemTable.SemDbTableName;
			FCaption = ingeoSemTable.Name;
		}

		/// <summary>
		/// The array length is fixed by the field-info count at the first call, so fields added to
		/// the Ingeo table later are not picked up.
		/// </summary>
		private SemField[] EnsureFields()
		{
			if (FFields == null)
			{
				Ingeo.IIngeoSemFieldInfos fieldInfos = FIngeoSemTable.FieldInfos;
				FFields = new SemField[fieldInfos.Count];
				for (int i = 0; i < FFields.Length; i++)
				{
					FFields[i] = new SemField(fieldInfos[i]);
				}
			}

			return FFields;
		}

		#region Публикуемые свойства

		public string DbTableName { get { return FDbTableName; } }
		public string Caption { get { return FCaption; } }

		public IEnumerable<SemField> Fields { get { return EnsureFields(); } }

		/// <summary>
		/// Both finders scan Fields in order, compare without regard to case, and return null when
		/// nothing matches.
		/// </summary>
		public SemField FindFieldByDbFieldName(string dbFieldName)
		{
			foreach (SemField f in Fields)
				if (String.Equals(f.DbFieldName, dbFieldName, StringComparison.InvariantCultureIgnoreCase))
					return f;

			return null;
		}

		public SemField FindFieldByCaption(string caption)
		{
			foreach (SemField f in Fields)
				if (String.Equals(f.Caption, caption, StringComparison.InvariantCultureIgnoreCase))
					return f;

			return null;
		}

		#endregion
	}
}
