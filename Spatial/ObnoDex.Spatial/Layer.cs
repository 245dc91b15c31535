/*
 * Wraps an Ingeo layer, converting its identifier to full form and copying its caption at
 * construction. Semantic tables are wrapped lazily: the first use of SemTables, SemTableCount,
 * HasSemTables or a Find method builds the array once, and later calls reuse it.
 */
using System;
using System.Collections.Generic;

namespace ObnoDex.Spatial
{
	public class Layer
	{
		private readonly SpatialSession FSession;
		private readonly Ingeo.IIngeoLayer FIngeoLayer;
		private readonly string FCaption;
		public readonly string Id;
		private SemTable[] FSemTables;

		internal Layer(SpatialSession session, Ingeo.IIngeoLayer ingeoLayer)
		{
			FSession = session;
			FIngeoLayer = ingeoLayer;
			Id = session.GetGlobalId(ingeoLayer.ID);
			FCaption = ingeoLayer.Name;
		}

		/// <summary>
		/// Wrappers are created in the order of the Ingeo collection, and each one shares this
		/// layer's session.
		/// </summary>
		private SemTable[] EnsureSemTables()
		{
			if (FSemTables == null)
			{
				Ingeo.IIngeoSemTables ingeoSemTables = FIngeoLayer.SemTables;
				FSemTables = new SemTable[ingeoSemTables.Count];
				for (int i = 0; i < FSemTables.Length; i++)
				{
					FSemTables[i] = new SemTable(FSession, ingeoSemTables[i]);
				}
			}

			return FSemTables;
		}

		#region Публикуемые свойства

		public string Caption { get { return FCaption; } }

		public IEnumerable<SemTable> SemTables { get { return EnsureSemTables(); } }

		public int SemTableCount { get { return EnsureSemTables().Length; } }

		public bool HasSemTables { get { return EnsureSemTables().Length > 0; } }

		/// <summary>
		/// Comparison ignores case; the first match is returned, or null when nothing matches.
		/// </summary>
		public SemTable FindSemTableByDbTableName(string dbTableName)
		{
			foreach (SemTable t in SemTables)
				if (String.Equals(t.DbTableName, dbTableName, StringComparison.InvariantCultureIgnoreCase))
					return t;

			return null;
		}

		public SemTable FindSemTableByCaption(string caption)
		{
			foreach (SemTable t in SemTables)
				if (String.Equals(t.Caption, caption, StringComparison.InvariantCultureIgnoreCase))
					return t;

			return null;
		}

		#endregion
	}
}
