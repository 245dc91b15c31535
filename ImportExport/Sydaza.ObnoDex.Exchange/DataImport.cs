/*
 * Imports objects from an XML export into a DataSession, either from a single XML file or from a
 * zip archive that holds Settings.xml, Data.xml and optionally Attachments.xml. Every import runs
 * the same three steps in order: CreateImportObjects turns each data node into an import object,
 * RegisterDataObjects binds each one to a session DataObject, and ImportProperties fills in scalar
 * values and links. Ids in the source are mapped to local ids by an IdConverter built from the
 * IdGroups element, and the same converter is used for links, attachments and root objects. Errors
 * go through LogError, which either collects them in Errors or throws, depending on IgnoreErrors.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Xml;
using Sydaza.Utils;
using Sydaza.ObnoDex.Attachments;
using Sydaza.ObnoDex.Runtime;
using Sydaza.InDbs;
using System.IO;

namespace Sydaza.ObnoDex.Exchange
{
	public class DataImport
	{
		/// <summary>
		/// Filled by LogError only while IgnoreErrors is true; nothing here clears it, so messages
		/// pile up across imports on the same instance.
		/// </summary>
		public readonly List<string> Errors = new List<string>();
        /// <summary>
        /// When false, the first failing node or property throws and stops the import;
        /// LoadFromBytes creates its instance this way.
        /// </summary>
        public bool IgnoreErrors = true;
		private readonly DataApplication FApplication;
		private readonly DataSession FSession;

		public DataImport(DataSession session)
		{
			FSession = session;
			FApplication = session.Application;
		}

		#region Логирование ошибок
		/// <summary>
		/// Formats the message first, so strict mode throws the same text that lenient mode would
		/// have stored in Errors.
		/// </summary>
		private void LogError(string format, params object[] args)
		{
            string error = string.Format(format, args);
            if (!IgnoreErrors)
            {
                throw new Exception(error);
            }
            Errors.Add(error);
		}
        #endregion

        /// <summary>
        /// Throws when a string value has more characters than metaDataLength, and lets null and
        /// DBNull through; e.g. a 12-character value against a length of 10 fails with both counts
        /// in the message.
        /// </summary>
        private int ValidatePropertyValue(object propertyValue, int metaDataLength, string propertyName){
            if (propertyValue != null && propertyValue != DBNull.Value && ((string)propertyValue).Length > metaDataLength)
            {
                int valueLength = ((string)propertyValue).Length;
                throw new Exception(string.Format("Количество символов {0} значения \"{1}\" свойства \"{2}\" превышает максимальную длинну {3}.", valueLength, propertyValue, propertyName, metaDataLength));
            }
            return 0;
        }
        #region Вспомогательные подпрограммы
        /// <summary>
        /// Each direct child of the data root names a metadata class by its ident name and becomes
        /// one import object; an unknown class is logged and the node dropped, so the list can be
        /// shorter than the number of children.
        /// </summary>
        private List<DataImportImportedObject> CreateImportObjects(IdConverter idConverter, XmlNode dataRoot)
        {
            var destinationObjects = new List<DataImportImportedObject>();
            foreach (XmlElement sourceNode in dataRoot.SelectNodes("*"))
            {
                // These children hold id mapping and settings rather than objects, so they are not
                // treated as classes.
                if (sourceNode.Name == "IdGroups" || sourceNode.Name == "Settings")
                    continue;
                var objectClass = FApplication.Metadata.Classes.FindByIdentName(sourceNode.Name);
                try
                {
                    if (objectClass == null)
                        throw new Exception(string.Format("Не найден класс {0}.", sourceNode.Name));
                    destinationObjects.Add(new DataImportImportedObject(idConverter, sourceNode, objectClass));
                }
                catch (Exception ex)
                {
                    LogError("Ошибка импорта узла \"{0}\": {1}", sourceNode.Name, ex.Message);
                }
            }
            return destinationObjects;
        }
        /// <summary>
        /// Binds objects one class per pass: a pass takes the class of the first still-unbound
        /// object, gathers every unbound object of that class, loads those already stored in one
        /// query and adds the rest as existing objects under their destination id. Since each
        /// object in the group is bound, later passes skip it. E.g. classes A, B, A take three
        /// passes: both A objects, then B, then an empty pass that returns.
        /// </summary>
        private void RegisterDataObjects(IList<DataImportImportedObject> objects)
        {
            var curObjects = new List<DataImportImportedObject>();
            var destIds = new List<DataId>();
            while (true)
            {
                MetadataClass curClass = null;
                curObjects.Clear();
                destIds.Clear();
                for (int i = 0; i < objects.Count; i++)
                {
                    DataImportImportedObject cur = objects[i];
                    if (cur.Object != null)
                        continue;
                    if (curClass == null)
                        curClass = cur.Class;
                    if (curClass == cur.Class)
                    {
                        curObjects.Add(cur);
                        if (!cur.DestinationId.IsEmpty)
                            destIds.Add(cur.DestinationId);
                    }
                }
                if (curClass == null)
                    return;
                var destObjects = new Dictionary<DataId, DataObject>();
                // Only non-empty destination ids are sent to the query; an object whose id is not
                // in the result falls through to AddExisting below.
                if (destIds.Count > 0)
                {
                    foreach (DataObject obj in FSession[curClass].Query("", destIds.ToArray()))
                        destObjects.Add(obj.Id, obj);
                }
                foreach (DataImportImportedObject obj in curObjects)
                {
                    DataObject destObj;
                    obj.Object = destObjects.TryGetValue(obj.DestinationId, out destObj)
                                ? destObj : FSession[curClass].AddExisting(obj.DestinationId);
                }
            }
        }
        /// <summary>
        /// Reads destinationObject.Object, so RegisterDataObjects must have run first. Each child
        /// element of a source node names a property; an error on one property is logged and the
        /// rest of that object's properties are still tried.
        /// </summary>
        private void ImportProperties(IdConverter idConverter, IEnumerable<DataImportImportedObject> objects)
		{
			foreach (DataImportImportedObject destinationObject in objects)
			{
				foreach (XmlNode propertyNode in destinationObject.SourceNode.SelectNodes("*"))
				{
					try
					{
						DataProperty property = destinationObject.Object[propertyNode.Name];
                        // Проверить, является ли свойство скалярным
                        if (property.Metadata.IsData)
                        {
                            // Триммировать корректно только случай, когда задаётся строка-образец
                            // На остальные типы это никак не влияет (после триммирования строка всё равно сконвертируется)
                            object value = XStrUtils.ToObject(propertyNode.InnerText.Trim(), InDbUtils.DataTypeToTypeCode(property.Metadata.DataType));
                            // The Base64 text comes back from the conversion as a string and is
                            // decoded to bytes here.
                            if (property.Metadata.DataType == DataType.SchemaBinary) value = Convert.FromBase64String((string)value);
                            // The length limit is checked only for string properties, after
                            // conversion.
                            if (value != null && value != DBNull.Value && property.Metadata.DataType == DataPropertyTypes.String)
                            {
                                ValidatePropertyValue(value, property.Metadata.DataLength, property.Metadata.ToString());
                            }
                            property.UntypedValue = value;
                        }
                        else if (property.Metadata.IsLink)
                        {
                            // The text is an id in the source numbering; the converter maps it to
                            // the local id before the lookup.
                            DataId valueId = idConverter.ConvertId(new DataId(XStrUtils.ToString(propertyNode.InnerText.Trim(), string.Empty)));
                            // Свойство не задано, т.к. задана пустая ссылка
                            if (valueId.IsEmpty)
                            {
                                property.Clear();
                                // Goes on to the next property node, so an empty link needs no
                                // RefClass.
                                continue;
                            }
                            // Пытаемся определить класс из файла
                            string refClassName = XmlUtils.GetAttr(propertyNode, "RefClass");
                            MetadataAssociationRefList propertyClasses = property.Metadata.Association.Refs;
                            MetadataClass refClass;
                            if (refClassName != "")
                            {
                                // Если класс есть среди возможных, то всё хорошо:
                                // даже если будет найден класс-предок,
                                // то после сохранения всё равно будет выдана ошибка о нарушении целостности данных
                                refClass = FApplication.Metadata.Classes.Need(refClassName);
                                propertyClasses.Need(refClass);
                            }
                            else
                            {
                                // Класс нам неизвестен. Если названных классов несколько, то мы просто не сможем определить правильный
                                if (propertyClasses.Count > 1)
                                {
                                    throw new Exception(string.Format("Не задан атрибут RefClass для свойства {0}.", property.Metadata));
                                }
                                // With a single allowed class, no RefClass attribute is needed.
                                refClass = propertyClasses[0].RefClass;
                            }
                            property.UntypedValue = FSession[refClass][valueId];
                        }
					}
					catch (Exception ex)
					{
                        LogError("Ошибка импорта свойства \"{0}\" объекта \"{1}\": {2}", propertyNode.Name, destinationObject.Class.Name, ex.Message);
					}
				}
			}
        }

		#endregion

		/// <summary>
		/// Reads one XML file whose root holds both IdGroups and the data nodes; nothing is
		/// committed here, so the caller must commit the session.
		/// </summary>
		public void ImportFile(string fileName)
		{
			var xmlDoc = XmlUtils.LoadDocument(fileName);
			var rootNode = xmlDoc.DocumentElement;
            var idGroups = new IdGroupList();
            idGroups.Load(rootNode.SelectSingleNode("IdGroups"));
            var idConverter = FSession.GetIdConverter(idGroups);
            var destinationObjects = CreateImportObjects(idConverter, rootNode);
            RegisterDataObjects(destinationObjects);
            ImportProperties(idConverter, destinationObjects);
		}

        /// <summary>
        /// Returns null for a missing entry, so callers can treat Attachments.xml as optional; a
        /// null XmlResolver keeps the loader from fetching external DTDs or entities.
        /// </summary>
        private static XmlDocument ExtractXmlFromZip(ICSharpCode.SharpZipLib.Zip.ZipFile zipFile, string fileName)
        {
            var zipEntry = zipFile.GetEntry(fileName);
            if (zipEntry == null)
                return null;
            var result = new XmlDocument();
            result.XmlResolver = null;
            using (var stream = zipFile.GetInputStream(zipEntry))
                result.Load(stream);
            return result;
        }

        /// <summary>
        /// Unlike ExtractXmlFromZip, a missing entry is an error here; the content is copied
        /// through an 8192-byte buffer into a newly created file.
        /// </summary>
        private static void ExtractFileFromZip(ICSharpCode.SharpZipLib.Zip.ZipFile zipFile, string fileName, string destinationFileName)
        {
            var zipEntry = zipFile.GetEntry(fileName);
            if (zipEntry == null)
                throw new Exception(string.Format("Ошибка извлечения файла из архива: файл {0} не содержится в архиве.", fileName));
            var buffer = new byte[8192];
            using (var inputStream = zipFile.GetInputStream(zipEntry))
            using (var outputStream = File.Create(destinationFileName))
                ICSharpCode.SharpZipLib.Core.StreamUtils.Copy(inputStream, outputStream, buffer);
        }

        private DataObject GetObject(XmlElement objectRefNode, IdConverter idConverter)
        {
            // Same lookup as in LoadFromZipFile: the Class attribute picks the storage and the Id
            // attribute is mapped through the converter.
            return FSession[objectRefNode.GetAttribute("Class")][idConverter.ConvertId(new DataId(objectRefNode.GetAttribute("Id")))];
        }

        /// <summary>
        /// Does nothing when the archive has no Attachments.xml. An existing attachment with the
        /// same file name is updated in place rather than added twice, and its data is replaced
        /// either way.
        /// </summary>
        public void LoadAttchments(ICSharpCode.SharpZipLib.Zip.ZipFile zipFile, IdConverter idConverter)
        {
            var attachmentsDoc = ExtractXmlFromZip(zipFile, "Attachments.xml");
            if (attachmentsDoc == null)
                return;
            var filesToDelete = new List<string>();
            try
            {
                foreach (XmlElement attachmentsForObject in attachmentsDoc.DocumentElement.SelectNodes("Object"))
                {
                    var attachments = new ObjectAttachments(GetObject(attachmentsForObject, idConverter));
                    foreach (XmlElement attachmentRef in attachmentsForObject.SelectNodes("Attachment"))
                    {
                        var fileName = attachmentRef.GetAttribute("File");
                        var attachment = attachments.FindByFileName(fileName);
                        if (attachment == null)
                        {
                            attachment = new ObjectAttachment(fileName, attachmentRef.GetAttribute("Caption"), attachmentRef.InnerText);
                            attachments.Add(attachment);
                        }
                        else
                        {
                            attachment.Caption = attachmentRef.GetAttribute("Caption");
                            attachment.Description = attachmentRef.InnerText;
                        }
                        var tempFile = Path.GetTempFileName();
                        // The Index attribute names the archive entry that holds the content; File
                        // is only the attachment's own name.
                        ExtractFileFromZip(zipFile, attachmentRef.GetAttribute("Index"), tempFile);
                        filesToDelete.Add(tempFile);
                        attachment.SetDataFile(tempFile);
                    }
                    // Commits per object, after all of its attachments have their data files set.
                    attachments.Commit();
                }
            }
            finally
            {
                // The temporary files are kept until every object has been committed and are
                // removed even when an exception leaves the loop.
                foreach (var file in filesToDelete)
                    File.Delete(file);
            }
        }

		/// <summary>
		/// Runs the three import steps on Data.xml with ids from Settings.xml, commits, then loads
		/// attachments so they refer to saved objects. Returns the objects named under RootObjects,
		/// in document order.
		/// </summary>
		public DataObject[] LoadFromZipFile(string fileName, string password)
		{
            using (var zipFile = new ICSharpCode.SharpZipLib.Zip.ZipFile(fileName))
            {
                // A null or empty password leaves the archive opened without one.
                if (!string.IsNullOrEmpty(password))
                {
                    zipFile.Password = password;
                }
                var settings = ExtractXmlFromZip(zipFile, "Settings.xml");
                var dataDoc = ExtractXmlFromZip(zipFile, "Data.xml");
                var idGroups = new IdGroupList();
                // Here IdGroups come from Settings.xml, not from the data document as in
                // ImportFile.
                idGroups.Load(settings.DocumentElement.SelectSingleNode("IdGroups"));
                var idConverter = FSession.GetIdConverter(idGroups);
                var destinationObjects = CreateImportObjects(idConverter, dataDoc.DocumentElement);
                RegisterDataObjects(destinationObjects);
                ImportProperties(idConverter, destinationObjects);
                FSession.Commit();
                LoadAttchments(zipFile, idConverter);
                var rootObjectsNodes = settings.DocumentElement.SelectNodes("RootObjects/RootObject");
                var result = new DataObject[rootObjectsNodes.Count];
                for (int i = 0; i < rootObjectsNodes.Count; i++)
                {
                    XmlElement refNode = (XmlElement)rootObjectsNodes[i];
                    result[i] = FSession[refNode.GetAttribute("Class")][idConverter.ConvertId(new DataId(refNode.GetAttribute("Id")))];
                }
                return result;
            }
		}

        /// <summary>
        /// Writes the bytes to a temporary file because the zip reader works from a file name; the
        /// import is strict, so any error throws, and the file is deleted on success or failure.
        /// </summary>
        public static DataObject[] LoadFromBytes(DataSession session, byte[] bytes, string password)
        {
            var tempFileName = Path.GetTempFileName();
            try
            {
                File.WriteAllBytes(tempFileName, bytes);
                var import = new DataImport(session) { IgnoreErrors = false };
                return import.LoadFromZipFile(tempFileName, password);
            }
            finally
            {
                if (File.Exists(tempFileName))
                    File.Delete(tempFileName);
            }
        }
	}
}
