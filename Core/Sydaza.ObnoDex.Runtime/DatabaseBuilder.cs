/*
 * Declares a table for every metadata class, with a field for each property and the id field as
 * primary key, then the platform's service tables: update log, custom numbering counters, id
 * groups and utility run log. Everything runs inside one InTransaction call, and each table's
 * ApplyChanges is called only after its whole definition is built.
 */
using Sydaza.InDbs;

namespace Sydaza.ObnoDex.Runtime
{
	/// <summary>Создаёт недостающие таблицы и поля классов и служебные таблицы платформы.</summary>
	internal static class DatabaseBuilder
	{
		public static void Update(InDbDatabase db, ApplicationMetadata metadata)
		{
			db.InTransaction(() =>
			{
				foreach (MetadataClass cls in metadata.Classes)
				{
					InDbTableDef table = db.NewTable(cls.DataTable);
					foreach (MetadataProperty property in cls.Properties)
						table.AddNewFieldDef(property.DataField, property.DataType, property.DataLength);
					// The key comes from IDProperty.DataField, which must also be one of the
					// fields added in the loop above.
					table.PrimaryKey = table.AddNewIndexDef(cls.IDProperty.DataField);
					table.ApplyChanges();
				}
				InDbTableDef updateLog = db.NewTable("_UpdateLog");
				updateLog.AddNewFieldDef("MajorID", DataType.Bigint);
				updateLog.AddNewFieldDef("MinorID", DataType.Bigint);
				// An update log row is identified by the MajorID and MinorID pair.
				updateLog.PrimaryKey = updateLog.AddNewIndexDef("MajorID", "MinorID");
				foreach (string field in new[] { "ClassName", "ObjectID", "Operation", "UserAccount", "RemoteAddress", "ContextName" })
					updateLog.AddNewFieldDef(field, DataType.String, 255);
				updateLog.AddNewFieldDef("UpdateTime", DataType.DateTime);
				updateLog.AddNewFieldDef("UpdateXML", DataType.Text);
				updateLog.ApplyChanges();
				InDbTableDef customNo = db.NewTable("_ObnoDexCustomNoObject");
				customNo.AddNewFieldDef("ObjectKindShortcut", DataType.String, 64);
				customNo.AddNewFieldDef("GroupNumber", DataType.MetaInteger);
				customNo.AddNewFieldDef("LastObjectNumber", DataType.MetaInteger);
				// Each counter is kept per ObjectKindShortcut and GroupNumber pair.
				customNo.PrimaryKey = customNo.AddNewIndexDef("ObjectKindShortcut", "GroupNumber");
				customNo.ApplyChanges();
				InDbTableDef idGroups = db.NewTable("_ObnoDexIdGroups");
				idGroups.AddNewFieldDef("LocalId", DataType.MetaInteger);
				idGroups.AddNewFieldDef("GlobalId", DataType.String, 38);
				idGroups.AddNewFieldDef("LastNumber", DataType.Bigint);
				// Keyed by LocalId, the same number IdGroup.LocalId holds.
				idGroups.PrimaryKey = idGroups.AddNewIndexDef("LocalId");
				idGroups.ApplyChanges();
				// Записи запуска утилит (012): что запустить и журнал выполнения.
				InDbTableDef utilityLog = db.NewTable("_ObnoDexUtilityLog");
				// Utility runs are identified by a string ID of up to 64 characters.
				utilityLog.AddNewFieldDef("ID", DataType.String, 64);
				utilityLog.PrimaryKey = utilityLog.AddNewIndexDef("ID");
				foreach (string field in new[] { "Context", "ClassName", "MethodName", "State" })
					utilityLog.AddNewFieldDef(field, DataType.String, 255);
				utilityLog.AddNewFieldDef("Parameters", DataType.Text);
				utilityLog.AddNewFieldDef("StartTime", DataType.DateTime);
				utilityLog.AddNewFieldDef("EndTime", DataType.DateTime);
				utilityLog.AddNewFieldDef("Log", DataType.Text);
				utilityLog.ApplyChanges();
			});
		}
	}
}
