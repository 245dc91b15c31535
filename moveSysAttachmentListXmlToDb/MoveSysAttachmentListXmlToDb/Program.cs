/*
 * Moves an application's attachment descriptions from per-object XML index files into the
 * _ObnoDexFileAttachments table, creating the table if it is missing. For each metadata class it
 * walks that class's attachment folder, where every subfolder name is taken as an object id. For
 * each object that exists, it reads the index file and inserts one row per attachment element
 * inside a transaction. The index file is deleted after the commit. An error for one object is
 * printed, and the loop goes on to the next object.
 */
using System;
using System.Globalization;
using System.IO;
using System.Text;
using System.Xml;
using Sydaza.InDbs;
using Sydaza.ObnoDex.Runtime;
using Sydaza.Utils;

namespace MoveSysAttachmentListXmlToDb {
	class Program {
		/// <summary>
		/// A folder whose index file was deleted after a commit has no index file on a later run,
		/// so it is reported (or skipped with addfiles) rather than inserted again.
		/// </summary>
		private const string IndexFileName = "_sys_attachment_list.xml";

		/// <summary>
		/// Positional parameters: the order of the twelve markers must match both the DataType list
		/// passed to CreateCommand and the argument order of cmd.Execute.
		/// </summary>
		const string InsertCommandSql = @"INSERT INTO [_ObnoDexFileAttachments] 
	([OID],[ObjectId],[ObjectClass],[ReadOnly],[FileName],[FileCaption],[Description],[CertSubject],[CertIssuer],[SigningTime],[Signature],[UserAccount])
	VALUES (?, ?, ?, ?, ?, ?, ?, ?, ?, ?, ?, ?)";

		static void Main( string[] args )
		{

			// The arguments are the application id and an optional word, compared with "addfiles"
			// after ToLower.
			if( args.Length != 1 && args.Length != 2 ) {
				Console.WriteLine("Используйте: MoveSysAttachmentListXmlToDb.exe <appId> [AddFiles]");
				return;
			}


			using( DataSession session = new DataApplication( args[ 0 ] ).CreateSession() ) {

				// An existing table stops the run unless the second argument is addfiles, in which
				// case rows are added to that table.
				if (session.Db.TableExists("_ObnoDexFileAttachments") && (args.Length < 2 || args[1].ToLower() != "addfiles")) {
					Console.WriteLine("В БД уже существует таблица {0}, перенос выполнить невозможно", "_ObnoDexFileAttachments");
					return;
				}

				if( !session.Db.TableExists( "_ObnoDexFileAttachments" ) ) {
					InDbTableDef newTable = session.Db.NewTable("_ObnoDexFileAttachments");
					// OID and ObjectId hold ids as strings sized by DataId.Length. OID is the
					// primary key, and ObjectId with ObjectClass gets a second index.
					newTable.AddNewFieldDef("OID", DataType.String, DataId.Length);
					newTable.PrimaryKey = newTable.AddNewIndexDef("OID");

					newTable.AddNewFieldDef("ObjectId", DataType.String, DataId.Length);
					newTable.AddNewFieldDef("ObjectClass", DataType.String, 128);
					newTable.AddNewIndexDef("ObjectId", "ObjectClass");

					newTable.AddNewFieldDef("ReadOnly", DataType.Bool);

					newTable.AddNewFieldDef("FileName", DataType.String, 512);
					newTable.AddNewFieldDef("FileCaption", DataType.String, 512);
					newTable.AddNewFieldDef("Description", DataType.Memo);

					newTable.AddNewFieldDef("CertSubject", DataType.String, 512);
					newTable.AddNewFieldDef("CertIssuer", DataType.String, 512);
					newTable.AddNewFieldDef("SigningTime", DataType.DateTime);
					newTable.AddNewFieldDef("Signature", DataType.Memo);

					newTable.AddNewFieldDef("UserAccount", DataType.String, 128);

					newTable.ApplyChanges();
				}


				foreach( MetadataClass metaClass in session.Application.Metadata.Classes) {

					// Путь к папке с атачами для этого класса объектов
					string folder = session.Application.Settings.Attachments.GetClassFolder(metaClass);
					if( !Directory.Exists( folder ) ) continue;

					// Папки с атачами объектов
					string[] folders = Directory.GetDirectories( folder );

					foreach( string objFolder in folders ) {

						// The folder's own name is used as the object id.
						string objId = Path.GetFileName( objFolder );

						// Существует ли такой объект
						if( session[ metaClass ].QueryObject( "", new DataId(objId) ).IsError ) {
							Console.WriteLine("Не существует объекта {0}[{1}]", metaClass.Name, objId);
							continue;
						}

						// Путь к хмл-файлу
						string indexFile = Path.Combine(Path.Combine(folder, objId), IndexFileName);

						try {
							if( !File.Exists( indexFile ) ) {
								// A missing index file is reported only when addfiles was not
								// given.
								if (args.Length == 1 || args[1].ToLower() != "addfiles")
									Console.WriteLine("В папке с прикрепленными файлами объекта {0}[{1}] отсутствует файл {2}", metaClass.Name, objId, IndexFileName);
								continue;
							}

							// Загружает документ
							XmlDocument doc = new XmlDocument();
							try {
								// If Load throws XmlException, the text is reread with code page
								// 1251 and parsed again.
								doc.Load(indexFile);
							} catch( XmlException ) {
								// Если ошибки кодировки, просто весь файл прочитывает как строку
								doc.LoadXml(File.ReadAllText(indexFile, Encoding.GetEncoding(1251)));
							}


							// могут быть ошибки, начинаем транзакцию
							session.Db.BeginTransaction();

							try {
								// обработка вставок
								foreach (XmlElement node in doc.DocumentElement.SelectNodes("attachment")) {

									using (InDbCommand cmd = session.Db.CreateCommand(InsertCommandSql,
										DataType.String, DataType.String, DataType.String, DataType.Bool,
										DataType.String, DataType.String, DataType.Memo, DataType.String,
										DataType.String, DataType.DateTime, DataType.Memo, DataType.String)) {

										// The element's text becomes Description, and empty text
										// is stored as NULL.
										string desc = node.InnerText;
										if (string.IsNullOrEmpty(desc))
											desc = null;

										// MinValue means no signing time. It is the default passed
										// to ToDateTime, and it turns into DBNull in the insert.
										// If ToDateTime throws, the invariant form dd.MM.yyyy
										// HH:mm is tried, and if that also fails the original
										// exception is rethrown.
										System.DateTime signingTime = System.DateTime.MinValue;
										string dateString = node.GetAttribute("signingTime");
										try {
											signingTime = dateString.ToDateTime(System.DateTime.MinValue);
										} catch {
											// если существуют таки даты формата dd.MM.yyyy HH:mm,
											//	парсим так (напр., генерится на вебе)
											if (!System.DateTime.TryParseExact(dateString, "dd.MM.yyyy HH:mm", System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None, out signingTime))
												throw;
										}


										cmd.Execute(
											// OID				ObjectId				ObjectClass			ReadOnly				FileName
											session.GenerateId().ToString(),	objId,				metaClass.Name,		node.GetBoolAttr("read-only"),	node.GetAttr("file", null),
											// FileCaption		Description
											node.GetAttr("caption", null),		(object)desc ?? System.DBNull.Value,
											// CertSubject		CertIssuer
											(object)node.GetAttr("certSubject", null) ?? System.DBNull.Value,	(object)node.GetAttr("certIssuer", null) ?? System.DBNull.Value,
											// SigningTime																		Signature
											signingTime != System.DateTime.MinValue ? (object)signingTime : System.DBNull.Value,	(object)node.GetAttr("signature", null) ?? System.DBNull.Value,
											// UserAccount
											(object)node.GetAttr("userAccount", null) ?? System.DBNull.Value
										);

									}
								}

								// The index file is deleted only after the commit. Any exception
								// rolls back all rows of this object and is rethrown, leaving the
								// file in place.
								session.Db.CommitTransaction();

								// Удаляет файл
								File.Delete(indexFile);

							} catch {
								session.Db.RollbackTransaction();
								throw;
							}

						} catch( Exception err ) {
							// Only the message is printed, and the loop continues with the next
							// object folder.
							Console.WriteLine("При обработке прикрепленных файлов объекта {0}[{1}] произошла ошибка: {2}", metaClass.Name, objId, err.Message );
						}
					}

				}
			}
		}
	}
}
