/*
 * Collects a set of data objects and everything reachable from them through links and child lists,
 * then writes them out as XML, as a zip archive (settings, data and attachment files) or as copied
 * attachment folders. Objects are added into a planned set, and each public save method first
 * calls Prepare. Prepare runs LoadWithRefs pass by pass: each pass loads the planned objects,
 * moves them into the result and plans any references not yet seen, until a pass plans nothing.
 * Prepared objects build up in FPreparedSet and the planned set is emptied, so a later Prepare
 * loads only objects added since. Excluded navigations cut both the traversal and the XML output.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Xml;
using Sydaza.ObnoDex.Runtime;
using Sydaza.Utils;
using ICSharpCode.SharpZipLib.Core;
using ICSharpCode.SharpZipLib.Zip;

namespace Sydaza.ObnoDex.Exchange
{
	public class DataExport
	{
		readonly DataSession FSession;
		/// <summary>
		/// Objects already loaded together with their references; every save method writes from
		/// this set.
		/// </summary>
		readonly DataExportDataObjectSet FPreparedSet = new DataExportDataObjectSet();
		/// <summary>
		/// Objects added but not yet loaded; Prepare empties it after loading.
		/// </summary>
		readonly DataExportDataObjectSet FPlannedSet = new DataExportDataObjectSet();
		/// <summary>
		/// Objects added directly by the caller, listed under RootObjects in Settings.xml.
		/// </summary>
		readonly DataObjectList FRootObjects = new DataObjectList();
		/// <summary>
		/// Cache of whole-class queries keyed by class name, filled only when PreloadStorages is
		/// set, so each class is queried at most once per instance.
		/// </summary>
		readonly Dictionary<string, DataObjectList> FAllObjects = new Dictionary<string, DataObjectList>();
		/// <summary>
		/// Pairs of object id and member checked by NavigationEnabled; a member is a property name
		/// or a child class IdentName.
		/// </summary>
		readonly List<DataExportNavigationStep> FExcludedNavigations = new List<DataExportNavigationStep>();

		/// <summary>
		/// When true, each referenced class is queried whole once through QueryAll, and
		/// LoadWithRefs skips its per-class load by ids.
		/// </summary>
		public bool PreloadStorages;
		public bool ExtendedTraceMode;
		public ExchangeTrace Trace = ExchangeTrace.Null;

		public DataExport(DataSession session)
		{
			FSession = session;
		}

		/// <summary>
		/// Only affects traversal if called before the Prepare that reaches this object; it also
		/// omits the property from SaveDataToXml.
		/// </summary>
		public void ExcludeNavigation(DataId id, string member)
		{
			FExcludedNavigations.Add(new DataExportNavigationStep(id, member));
		}

		public void AddObject(DataObject dataObject)
		{
			// An empty navigation path marks the object as a root.
			FPlannedSet.AddObject(dataObject, string.Empty);
			FRootObjects.Add(dataObject);
		}

		public void AddObjects(IDataObjectList objects)
		{
			FPlannedSet.AddObjects(objects);
			foreach (DataObject obj in objects)
				FRootObjects.Add(obj);
		}

		/// <summary>
		/// Excluded navigations and the whole-class cache are left as they are.
		/// </summary>
		public void Clear()
		{
			FPreparedSet.Clear();
			FPlannedSet.Clear();
			FRootObjects.Clear();
		}

		/// <summary>
		/// Writes one element per prepared object, named by its class IdentName with an Id
		/// attribute, and under it one element per non-null user field: data values as text, links
		/// as the target id plus a RefClass attribute. Properties that are neither data nor links
		/// are skipped.
		/// </summary>
		public void SaveDataToXml(XmlNode node)
		{
			Prepare();
			foreach (DataExportDataObjectsOfSameClass objectsOfSameClass in FPreparedSet.ObjectsByClass)
			{
				foreach (DataObject obj in objectsOfSameClass.GetObjects())
				{
					XmlNode objNode = XmlUtils.AppendElement(node, obj.Class.IdentName);
					XmlUtils.SetAttr(objNode, "Id", obj.Id.ToString());
					foreach (MetadataProperty property in obj.Class.Properties)
					{
						if (!property.IsUserField)
							continue;
						if (!NavigationEnabled(obj, property.Name))
							continue;
						DataProperty value = obj[property];
						if (value.IsNull)
							continue;
						if (property.IsData)
						{
							// Byte arrays are written as Base64 and every other value goes through
							// XStrUtils.ToXStr.
							XmlUtils.AppendElement(objNode, property.Name).InnerText = value.UntypedValue is byte[] ? Convert.ToBase64String((byte[])value.UntypedValue) : XStrUtils.ToXStr(value.UntypedValue);
							continue;
						}
						if (property.IsLink)
						{
							DataObject linkObj = ((LinkProperty)value).Value;
							if (!DataObject.Assigned(linkObj))
								continue;
							XmlNode linkNode = XmlUtils.AppendElement(objNode, property.Name);
							linkNode.InnerText = linkObj.Id.ToString();
							XmlUtils.SetAttr(linkNode, "RefClass", linkObj.Class.Name);
							continue;
						}
					}
				}
			}
		}

		/// <summary>
		/// Copies files from RootFolder/Web/Attachments/IdentName/Id to destFolder/IdentName/Id,
		/// overwriting existing files; objects with no such folder are skipped, and one dot is
		/// traced per copied object.
		/// </summary>
		public void CopyAttachments(string destFolder)
		{
			Prepare();
			string attRoot = Path.Combine(FSession.Application.Settings.RootFolder, "Web", "Attachments");
			foreach (DataExportDataObjectsOfSameClass objectsOfSameClass in FPreparedSet.ObjectsByClass)
			{
				string classRoot = Path.Combine(attRoot, objectsOfSameClass.Class.IdentName);
				foreach (DataObject obj in objectsOfSameClass.GetObjects())
				{
					string objRoot = Path.Combine(classRoot, obj.Id.ToString());
					if (!Directory.Exists(objRoot))
						continue;
					string destObjRoot = Path.Combine(destFolder, obj.Class.IdentName, obj.Id.ToString());
					Directory.CreateDirectory(destObjRoot);
					foreach (string fileName in Directory.GetFiles(objRoot))
						File.Copy(fileName, Path.Combine(destObjRoot, Path.GetFileName(fileName)), true);
					Trace.Write(".");
				}
			}
		}

		/// <summary>
		/// Writes Settings.xml, holding the session's id groups and the class and id of each root
		/// object.
		/// </summary>
		void SaveSettingsToZip(ZipOutputStream outputStream)
		{
			XmlDocument document = new XmlDocument();
			document.AppendChild(document.CreateElement("Settings"));
			SaveIdGroupsToXml(document.DocumentElement);
			XmlElement rootObjectsNode = document.CreateElement("RootObjects");
			document.DocumentElement.AppendChild(rootObjectsNode);
			foreach (DataObject rootObject in FRootObjects)
			{
				XmlElement rootObjectNode = document.CreateElement("RootObject");
				rootObjectsNode.AppendChild(rootObjectNode);
				rootObjectNode.SetAttribute("Class", rootObject.Class.Name);
				rootObjectNode.SetAttribute("Id", rootObject.Id.ToString());
			}
			// A 256-bit AES key size encrypts the entry when the stream has a password; 0 leaves
			// it plain.
			outputStream.PutNextEntry(new ZipEntry("Settings.xml")
			{
				DateTime = DateTime.Now,
				AESKeySize = outputStream.Password != null ? 256 : 0,
				CompressionMethod = CompressionMethod.Deflated
			});
			document.Save(outputStream);
		}

		/// <summary>
		/// Wraps the SaveDataToXml output in a Data root and stores it as Data.xml.
		/// </summary>
		void SaveDataToZip(ZipOutputStream outputStream)
		{
			XmlDocument document = new XmlDocument();
			document.AppendChild(document.CreateElement("Data"));
			SaveDataToXml(document.DocumentElement);
			outputStream.PutNextEntry(new ZipEntry("Data.xml")
			{
				DateTime = DateTime.Now,
				AESKeySize = outputStream.Password != null ? 256 : 0,
				CompressionMethod = CompressionMethod.Deflated
			});
			document.Save(outputStream);
		}

		/// <summary>
		/// Stores each attachment file as an entry named by a running index that starts at 1 and is
		/// shared by all objects, so names stay unique; for example, two objects with two files and
		/// one file give entries 1, 2 and 3. Attachments.xml, written last, maps each index to its
		/// object, file name and caption.
		/// </summary>
		void SaveAttachmentsToZip(ZipOutputStream outputStream)
		{
			XmlDocument document = new XmlDocument();
			document.AppendChild(document.CreateElement("Attachments"));
			byte[] buffer = new byte[8192];
			string attRoot = Path.Combine(FSession.Application.Settings.RootFolder, "Web", "Attachments");
			int index = 1;
			foreach (DataExportDataObjectsOfSameClass objectsOfSameClass in FPreparedSet.ObjectsByClass)
			{
				string classRoot = Path.Combine(attRoot, objectsOfSameClass.Class.IdentName);
				foreach (DataObject obj in objectsOfSameClass.GetObjects())
				{
					string objRoot = Path.Combine(classRoot, obj.Id.ToString());
					if (!Directory.Exists(objRoot))
						continue;
					// прочитать описание файлов
					XmlDocument attDoc = new XmlDocument();
					attDoc.AppendChild(attDoc.CreateElement("attachments"));
					foreach (FileAttachment attachment in obj.Attachments)
						attachment.SaveToXml(XmlUtils.AppendElement(attDoc.DocumentElement, "attachment"));
					XmlNodeList atts = attDoc.DocumentElement.SelectNodes("attachment");
					// Objects whose attachment list is empty get no Object node, even if their
					// folder exists.
					if (atts.Count == 0)
						continue;
					// записать описание файлов в архив атрибутов
					XmlElement objNode = document.CreateElement("Object");
					document.DocumentElement.AppendChild(objNode);
					objNode.SetAttribute("Class", obj.Class.Name);
					objNode.SetAttribute("Id", obj.Id.ToString());
					foreach (XmlElement att in atts)
					{
						string fileName = att.GetAttribute("file");
						XmlElement attNode = document.CreateElement("Attachment");
						objNode.AppendChild(attNode);
						attNode.SetAttribute("File", fileName);
						attNode.SetAttribute("Caption", att.GetAttribute("caption"));
						attNode.SetAttribute("Index", index.ToString());
						attNode.InnerText = att.InnerText;
						//записать файл
						string srcFileName = Path.Combine(objRoot, fileName);
						// The entry takes size, last write time and attributes from the source
						// file; a listed file missing from the folder raises an exception and
						// stops the export.
						ZipEntry entry = new ZipEntry(index.ToString());
						FileInfo srcInfo = new FileInfo(srcFileName);
						entry.DateTime = srcInfo.LastWriteTime;
						entry.ExternalFileAttributes = (int)srcInfo.Attributes;
						entry.Size = srcInfo.Length;
						entry.CompressionMethod = CompressionMethod.Deflated;
						entry.AESKeySize = outputStream.Password != null ? 256 : 0;
						using (FileStream srcInputStream = File.OpenRead(srcFileName))
						{
							outputStream.PutNextEntry(entry);
							StreamUtils.Copy(srcInputStream, outputStream, buffer);
						}
						index++;
					}
				}
			}
			outputStream.PutNextEntry(new ZipEntry("Attachments.xml")
			{
				DateTime = DateTime.Now,
				AESKeySize = outputStream.Password != null ? 256 : 0,
				CompressionMethod = CompressionMethod.Deflated
			});
			document.Save(outputStream);
		}

		/// <summary>
		/// Entries are written in the order settings, data, attachments; Finish writes the archive
		/// directory. A null or empty password leaves the archive unencrypted.
		/// </summary>
		public void SaveToZipFile(string fileName, string password)
		{
			Prepare();
			using (FileStream fileStream = File.Create(fileName))
			using (ZipOutputStream outputStream = new ZipOutputStream(fileStream))
			{
				if (!string.IsNullOrEmpty(password))
					outputStream.Password = password;
				SaveSettingsToZip(outputStream);
				SaveDataToZip(outputStream);
				SaveAttachmentsToZip(outputStream);
				outputStream.Finish();
			}
		}

		/// <summary>
		/// An unassigned object never allows navigation; otherwise the exclusion list is scanned
		/// linearly for a matching id and member.
		/// </summary>
		bool NavigationEnabled(DataObject obj, string member)
		{
			if (!DataObject.Assigned(obj))
				return false;
			for (int i = 0; i < FExcludedNavigations.Count; i++)
			{
				DataExportNavigationStep step = FExcludedNavigations[i];
				if (step.ObjectId == obj.Id && step.Member == member)
					return false;
			}
			return true;
		}

		/// <summary>
		/// The query result is stored under the class name, so a class already present is not
		/// queried again.
		/// </summary>
		void QueryAll(MetadataClass cls)
		{
			if (FAllObjects.ContainsKey(cls.Name))
				return;
			Trace.Write("Загружается реестр {0} ({1})...", cls.Name, cls.Caption);
			FAllObjects[cls.Name] = FSession[cls].Query("<query-all-properties/>");
			Trace.WriteLine(" Загружен");
		}

		void SaveIdGroupsToXml(XmlNode node)
		{
			XmlElement groupsNode = node.OwnerDocument.CreateElement("IdGroups");
			node.AppendChild(groupsNode);
			FSession.GetIdGroups().Save(groupsNode);
		}

		// Загрузить всё содержимое объекта
		static LoadPlan CreateFullLoadPlan(MetadataClass cls)
		{
			// Only user fields are requested, and each child reference of the class gets its own
			// plan for the child class.
			LoadPlan result = new LoadPlan(cls);
			for (int i = 0; i < cls.Properties.Count; i++)
			{
				MetadataProperty prop = cls.Properties[i];
				if (!prop.IsUserField)
					continue;
				result.EnsureProperty(prop);
			}
			for (int i = 0; i < cls.Childs.Count; i++)
			{
				MetadataChildRef childRef = cls.Childs[i];
				result.EnsureChildRef(childRef, new LoadPlan(childRef.ChildClass));
			}
			return result;
		}

		/// <summary>
		/// Null targets and objects already in the loaded set are skipped. The path grows by one
		/// segment per step, for example ".Owner" and then ".Owner.Address", and is only used for
		/// trace output.
		/// </summary>
		void AddRef(DataExportDataObjectSet plan, DataExportDataObjectSet loaded, DataObject refObj, string navPath)
		{
			if (refObj.IsNull || loaded.Contains(refObj))
				return;
			// если загружаем реестр цело, то заранее загружаем из него все строки, чтобы не создавать дополнительную нагрузку на сервер при экспорте
			if (PreloadStorages)
				QueryAll(refObj.Class);
			plan.AddObject(refObj, navPath);
		}

		/// <summary>
		/// Plans the targets of enabled user-field links, then the members of every enabled child
		/// list, whose path segment is the child class IdentName.
		/// </summary>
		void AddRefs(DataExportDataObjectSet plan, DataExportDataObjectSet loaded, DataObject obj, string navPath)
		{
			for (int i = 0; i < obj.Class.Properties.Count; i++)
			{
				MetadataProperty prop = obj.Class.Properties[i];
				if (!prop.IsUserField || !prop.IsLink)
					continue;
				DataObject refObj = ((LinkProperty)obj[prop]).Value;
				if (!NavigationEnabled(obj, prop.Name))
					continue;
				AddRef(plan, loaded, refObj, navPath + '.' + prop.Name);
			}
			for (int i = 0; i < obj.Class.Childs.Count; i++)
			{
				DataObjectChildList childList = obj.GetChilds(obj.Class.Childs[i]);
				// если загружаем реестр цело, то заранее загружаем из него все строки, чтобы не создавать дополнительную нагрузку на сервер при экспорте
				if (PreloadStorages)
				{
					QueryAll(childList.ChildRef.ChildClass);
					childList.SetCompleted(true);
				}
				string navPart = childList.ChildRef.ChildClass.IdentName;
				if (!NavigationEnabled(obj, navPart))
					continue;
				string newNavPath = navPath + '.' + navPart;
				for (int j = 0; j < childList.Count; j++)
				{
					DataObject refObj = childList[j];
					AddRef(plan, loaded, refObj, newNavPath);
				}
			}
		}

		/// <summary>
		/// Only classes with at least 1000 planned objects are traced, each with the number of
		/// objects reached through each navigation path.
		/// </summary>
		void TracePlanInfo(DataExportDataObjectSet plan)
		{
			foreach (DataExportDataObjectsOfSameClass objectsOfSameClass in plan.ObjectsByClass)
			{
				if (objectsOfSameClass.Count < 1000)
					continue;
				Trace.WriteLine("\t{0} ({1}) - {2}", objectsOfSameClass.Class.Name, objectsOfSameClass.Class.Caption, objectsOfSameClass.Count);
				foreach (KeyValuePair<string, int> pair in objectsOfSameClass.GetNavPaths())
					Trace.WriteLine("\t\t{0} - {1}", pair.Key, pair.Value);
			}
		}

		DataExportDataObjectSet LoadWithRefs(DataExportDataObjectSet plan)
		{
			// Example: root A links to B and B links back to A. Pass 1 loads A and plans B; the
			// merge puts B into result. Pass 2 loads B, skips A because result already holds it,
			// and plans nothing, so the loop stops.
			DataExportDataObjectSet result = new DataExportDataObjectSet();
			int pass = 1;
			do
			{
				Trace.WriteLine("Проход {0} - запланирована загрузка объектов в количестве {1}:", pass++, plan.TotalCount);
				TracePlanInfo(plan);

				DataExportDataObjectSet tmp = plan;
				plan = new DataExportDataObjectSet();
				for (int i = 0; i < tmp.ObjectsByClass.Count; i++)
				{
					DataExportDataObjectsOfSameClass objectsOfSameClass = tmp[i];
					if (!PreloadStorages)
						FSession[objectsOfSameClass.Class].Query(CreateFullLoadPlan(objectsOfSameClass.Class), objectsOfSameClass.GetIds());
					// The whole batch enters the result before its references are walked, so
					// references between objects of the same batch are not planned again.
					foreach (var pair in objectsOfSameClass.FObjectLinks)
					{
						DataExportObjectLink link = pair.Value;
						result.AddObject(link.Object, link.NavPath);
					}
					foreach (var pair in objectsOfSameClass.FObjectLinks)
					{
						DataExportObjectLink link = pair.Value;
						AddRefs(plan, result, link.Object, link.NavPath);
					}
				}
				// Merging newly planned objects into the result before they load keeps later
				// passes from planning them a second time.
				result.MergeWith(plan);
			} while (plan.ObjectsByClass.Count > 0);
			return result;
		}

		void Prepare()
		{
			// A second call with an empty planned set runs a single empty pass and adds nothing,
			// as happens when SaveToZipFile later reaches SaveDataToXml.
			FPreparedSet.MergeWith(LoadWithRefs(FPlannedSet));
			FPlannedSet.Clear();
		}


		/// <summary>
		/// Exports through a temporary zip file and returns its bytes, using the session of the
		/// first object; the temporary file is deleted even when the export fails. A null or empty
		/// array throws.
		/// </summary>
		public static byte[] SaveToBytes(DataObject[] objects, string password)
		{
			if (objects == null || objects.Length == 0)
				throw new Exception("Ошибка сохранения объектов: список объектов пуст.");
			string fileName = Path.GetTempFileName();
			try
			{
				DataExport export = new DataExport(objects[0].Session);
				foreach (DataObject obj in objects)
					export.AddObject(obj);
				export.SaveToZipFile(fileName, password);
				return File.ReadAllBytes(fileName);
			}
			finally
			{
				if (File.Exists(fileName))
					File.Delete(fileName);
			}
		}
	}
}
