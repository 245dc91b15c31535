/*
 * Keeps an in-memory list of a data object's attached files and writes it back to the database and
 * the object's folder. The constructor reads the existing rows for the object's id and class name,
 * sorted by file name. Add and FindByFileName work only on that list. Commit then inserts or
 * updates each row in one transaction and copies any pending data files. New attachments get their
 * Id only after the transaction returns.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.IO;
using Sydaza.InDbs;
using Sydaza.ObnoDex.Runtime;

namespace Sydaza.ObnoDex.Attachments
{
	/// <summary>
	/// Прикреплённые файлы объекта: строки _ObnoDexFileAttachments (ObjectId, ObjectClass) и файлы в папке объекта.
	/// </summary>
	public class ObjectAttachments : IEnumerable<ObjectAttachment>
	{
		private const string TableName = "_ObnoDexFileAttachments";

		private readonly DataObject FObject;
		private readonly List<ObjectAttachment> FItems = new List<ObjectAttachment>();

		public ObjectAttachments(DataObject obj)
		{
			FObject = obj;
			InDbDatabase db = obj.Session.Db;
			// With no table there is nothing to read, so the list starts empty; Commit creates the
			// table later.
			if (!db.TableExists(TableName))
				return;
			using (InDbCommand command = db.CreateCommand("SELECT [OID], [FileName], [FileCaption], [Description], [ReadOnly], [CertSubject], [CertIssuer], [SigningTime], [Signature], [UserAccount] FROM [" + TableName + "] WHERE [ObjectId] = ? AND [ObjectClass] = ? ORDER BY [FileName]"))
			using (IDataReader reader = command.ExecuteReader(obj.Id, obj.Class.Name))
				while (reader.Read())
				{
					ObjectAttachment attachment = new ObjectAttachment(Text(reader, 1), Text(reader, 2), Text(reader, 3));
					attachment.Id = reader.GetString(0);
					// A NULL ReadOnly column reads as false.
					attachment.ReadOnly = !reader.IsDBNull(4) && Convert.ToBoolean(reader.GetValue(4));
					attachment.CertSubject = Text(reader, 5);
					attachment.CertIssuer = Text(reader, 6);
					// A NULL SigningTime stays null rather than becoming a default date.
					attachment.SigningTime = reader.IsDBNull(7) ? (DateTime?)null : Convert.ToDateTime(reader.GetValue(7));
					attachment.Signature = Text(reader, 8);
					attachment.UserAccount = Text(reader, 9);
					FItems.Add(attachment);
				}
		}

		/// <summary>
		/// Turns DBNull into null and any other value into its string form, so callers can tell an
		/// unset column from an empty one.
		/// </summary>
		private static string Text(IDataRecord record, int index)
		{
			return record.IsDBNull(index) ? null : Convert.ToString(record.GetValue(index));
		}

		public ObjectAttachment FindByFileName(string fileName)
		{
			// Match is case-insensitive, and the first match in list order wins when names differ
			// only by case.
			return FItems.Find(item => string.Equals(item.FileName, fileName, StringComparison.OrdinalIgnoreCase));
		}

		public void Add(ObjectAttachment attachment)
		{
			// Only changes memory; nothing is written until Commit, which inserts items whose Id
			// is still null.
			FItems.Add(attachment);
		}

		/// <summary>Записывает строки (новые - с новым OID) и копирует заданные файлы в папку объекта.</summary>
		public void Commit()
		{
			InDbDatabase db = FObject.Session.Db;
			// The target folder is the class folder plus the object id; it is created only when a
			// file actually has to be copied.
			string folder = Path.Combine(FObject.Session.Application.Settings.Attachments.GetClassFolder(FObject.Class), FObject.Id.ToString());
			Dictionary<ObjectAttachment, string> newIds = new Dictionary<ObjectAttachment, string>();
			// Every write shares one transaction with the table check.
			db.InTransaction(() =>
			{
				EnsureTable(db);
				foreach (ObjectAttachment attachment in FItems)
				{
					// A null Id marks a row not yet in the database: it gets a generated OID, the
					// session's user account and ReadOnly 0.
					if (attachment.Id == null)
					{
						newIds[attachment] = FObject.Session.GenerateId().ToString();
						attachment.UserAccount = FObject.Session.UserAccount;
						db.Execute("INSERT INTO [" + TableName + "] ([OID], [ObjectId], [ObjectClass], [ReadOnly], [FileName], [FileCaption], [Description], [UserAccount]) VALUES (?, ?, ?, 0, ?, ?, ?, ?)", newIds[attachment], FObject.Id, FObject.Class.Name, attachment.FileName, attachment.Caption, attachment.Description, attachment.UserAccount);
					}
					else
						db.Execute("UPDATE [" + TableName + "] SET [FileCaption] = ?, [Description] = ? WHERE [OID] = ?", attachment.Caption, attachment.Description, attachment.Id);
					if (attachment.DataFile != null)
					{
						Directory.CreateDirectory(folder);
						// Overwrites any file with the same name in the folder.
						File.Copy(attachment.DataFile, Path.Combine(folder, attachment.FileName), true);
					}
				}
			});
			// Ids are assigned only after the transaction has returned, so if it throws, new items
			// keep a null Id and another Commit inserts them again.
			foreach (KeyValuePair<ObjectAttachment, string> newId in newIds)
				newId.Key.Id = newId.Value;
		}

		/// <summary>Таблица с полями, которые создаёт 017 (moveSysAttachmentListXmlToDb).</summary>
		private static void EnsureTable(InDbDatabase db)
		{
			InDbTableDef table = db.NewTable(TableName);
			table.AddNewFieldDef("OID", DataType.String, 12);
			table.PrimaryKey = table.AddNewIndexDef("OID");
			table.AddNewFieldDef("ObjectId", DataType.String, 12);
			table.AddNewFieldDef("ObjectClass", DataType.String, 128);
			table.AddNewIndexDef("ObjectId", "ObjectClass");
			table.AddNewFieldDef("ReadOnly", DataType.Bool);
			table.AddNewFieldDef("FileName", DataType.String, 512);
			table.AddNewFieldDef("FileCaption", DataType.String, 512);
			table.AddNewFieldDef("Description", DataType.Memo);
			table.AddNewFieldDef("CertSubject", DataType.String, 512);
			table.AddNewFieldDef("CertIssuer", DataType.String, 512);
			table.AddNewFieldDef("SigningTime", DataType.DateTime);
			table.AddNewFieldDef("Signature", DataType.Memo);
			table.AddNewFieldDef("UserAccount", DataType.String, 128);
			table.ApplyChanges();
		}

		public IEnumerator<ObjectAttachment> GetEnumerator()
		{
			return FItems.GetEnumerator();
		}

		IEnumerator IEnumerable.GetEnumerator()
		{
			return FItems.GetEnumerator();
		}
	}
}
