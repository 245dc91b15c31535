/*
 * Gives read and write access to the semantic records of a spatial object by forwarding each call
 * to the object's Ingeo semantic data. That data is fetched on first use and then kept. Overloads
 * without an index address record 0 of the named table.
 */
using System;

namespace ObnoDex.Spatial
{
	public class SpatialSemData
	{
		public readonly SpatialObject Object;

		private Ingeo.IIngeoSemData FIngeoSemData = null;

		internal SpatialSemData(SpatialObject obj)
		{
			Object = obj;
		}

		Ingeo.IIngeoSemData IngeoSemData
		{
			get
			{
				// Fetching the semantic data also loads the map object if it has not been loaded
				// yet.
				if (FIngeoSemData == null)
					FIngeoSemData = Object.MapObject.SemData;

				return FIngeoSemData;
			}
		}

		#region Публикуемые свойства

		public int GetCount(string tableName) { return IngeoSemData.GetRecCount(tableName); }

		public object GetValue(string tableName, string fieldName, int index) { return IngeoSemData.GetValue(tableName, fieldName, index); }
		public object GetValue(string tableName, string fieldName) { return GetValue(tableName, fieldName, 0); }

		public string GetDisplayText(string tableName, string fieldName, int index) { return IngeoSemData.GetDisplayText(tableName, fieldName, index); }
		public string GetDisplayText(string tableName, string fieldName) { return GetDisplayText(tableName, fieldName, 0); }

		public void SetValue(string tableName, string fieldName, object value, int index) { IngeoSemData.SetValue(tableName, fieldName, value, index); }
		public void SetValue(string tableName, string fieldName, object value) { SetValue(tableName, fieldName, value, 0); }

		/// <summary>
		/// Returns whatever AddRec returns for the new record.
		/// </summary>
		public int AddNew(string tableName) { return IngeoSemData.AddRec(tableName); }

		/// <summary>
		/// The record index is passed through unchanged to DeleteRec.
		/// </summary>
		public void Delete(string tableName, int recordIndex) { IngeoSemData.DeleteRec(tableName, recordIndex); }

		#endregion
	}
}
