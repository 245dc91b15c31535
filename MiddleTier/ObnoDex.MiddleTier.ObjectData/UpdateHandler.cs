/*
 * Applies a client's XML batch of object creations, modifications and deletions to the data
 * session, and writes results back into the response. The request is first rewritten in place.
 * Virtual properties become child objects under aggregation elements. Created objects then receive
 * server ids, recorded as old/new id pairs in the response, and link values are remapped to those
 * ids. Each top-level object is then permission-checked and applied, recursing through its
 * aggregations. After that, reference integrity may be checked, server-side onsave handlers run,
 * every top-level object is logged to the _UpdateLog table, and changes the handlers made are
 * reported under additional-server-updates.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Xml;
using Sydaza.ObnoDex.Runtime;
using Sydaza.Utils;

namespace ObnoDex.MiddleTier.ObjectData
{
    [ComVisible(false)]
    public class UpdateHandler : MethodHandler
    {
        private const string DeletedState = "deleted";
        private const string CreatedState = "created";
        private const string ModifiedState = "modified";

        /// <summary>
        /// Set to the response element by HandleRequest before anything else runs. AddIdMapping
        /// appends id mapping children here, and MapId and AddUpdateLog read them back; while it is
        /// null, ids pass through unmapped.
        /// </summary>
        private XmlElement FIdMappingElement;

        public override void HandleRequest()
        {
            // Id mappings are written straight into the response, so the client receives the
            // old-to-new id pairs together with any additional-server-updates.
            FIdMappingElement = Response;
            UpdateObjects(Request);
        }

        private void UpdateObjects(XmlNode objectContainerElement)
        {
            var saveEventRaisers = new List<SaveEventRaiser>();

            // Order matters. Virtual properties are turned into aggregation objects first, so
            // those objects exist in the XML. Ids are generated next, so every link value in the
            // tree is rewritten before any object is applied.
            GenerateVirtualPropsUpdateXml(objectContainerElement);
            GenerateIdsForCreatedObjects(objectContainerElement);

            var affectedObjects = new List<XmlElement>();

            // Only direct object children are walked here; nested objects are reached by recursion
            // into aggregation elements in CheckDenies and UpdateObject.
            foreach (XmlElement objectElement in Request.SelectNodes("object"))
            {
                var objectClassName = NeedAttribute(objectElement, "class");
                var objectClassPath = objectElement.GetAttribute("class-path");
                // Without a class-path, the element is treated as top-level: its path is just its
                // class name.
                if (string.IsNullOrEmpty(objectClassPath))
                    objectClassPath = objectClassName;
                var objectId = NeedAttribute(objectElement, "id");

                // Permissions for this object's whole subtree are checked before it is applied.
                // Objects earlier in the loop are already applied to the session when a later one
                // throws.
                CheckDenies(objectClassPath, objectElement);
                UpdateObject(objectClassPath, objectId, null, objectElement);

                var objectMetadata = NeedMetadataClass(objectClassName);
                // One raiser is created per server-side onsave input event of the class. Raisers
                // are only collected here and are raised after all objects have been applied.
                foreach (XmlElement inputEvent in objectMetadata.SourceNode.SelectNodes("input-event[@name='onsave' and @run-at='server']"))
                    saveEventRaisers.Add(new SaveEventRaiser(objectMetadata, objectId, inputEvent));

                // A deep copy is kept for logging, so AddUpdateLog can rewrite ids in it without
                // touching the request.
                affectedObjects.Add((XmlElement)objectElement.CloneNode(true));
            }

            // Runs before the onsave events, so a blocked deletion throws before any handler is
            // raised or any log row is written.
            if (IsRefIntegrityEnabled())
                ValidateThatAllDeletingObjectsHasNoExternalLinks();

            foreach (var saveEventRaiser in saveEventRaisers)
                saveEventRaiser.Raise(Session);

            foreach (var affectedObject in affectedObjects)
                AddUpdateLog(affectedObject);

            // Additional updates are computed only when at least one server onsave handler was
            // raised.
            if (saveEventRaisers.Count > 0)
                AppendAdditionalUpdatesToResponse();
        }

        /// <summary>
        /// Walks every object cached in the session and finds the request element with the same id
        /// at any depth. It then reports, by cached state, a deletion, a creation or property
        /// changes that the client did not send itself.
        /// </summary>
        private void AppendAdditionalUpdatesToResponse()
        {
            var cachedObjects = new DataObjectList();
            Session.QueryCachedObjects(cachedObjects);
            foreach (DataObject cachedObject in cachedObjects)
            {
                // Matching is by id alone. Because GenerateIdsForCreatedObjects already rewrote
                // created ids in the request, a created object still matches its own element.
                var sourceObjectUpdate = FindElementByAttribute(Request, "//object", "id", cachedObject.Id.ToString());
                if (cachedObject.IsDeleted)
                    TryAppendAdditionalDeletion(cachedObject, sourceObjectUpdate);
                else if (cachedObject.IsNew)
                    TryAppendAdditionalCreation(cachedObject, sourceObjectUpdate);
                else
                    TryAppendAdditionalUpdates(cachedObject, sourceObjectUpdate);
            }
        }

        /// <summary>
        /// Returns the existing element for this class and id under additional-server-updates. On
        /// first use it creates the container and the element instead, so each cached object is
        /// reported in one element. The state comes from the cached object: deleted takes
        /// precedence over new, and anything else is modified.
        /// </summary>
        private XmlElement EnsureAdditionalObjectUpdate(DataObject cachedObject)
        {
            var objectUpdate = (XmlElement)Response.SelectSingleNode("additional-server-updates/object[(@class='" + cachedObject.Class.Name + "') and (@id='" + cachedObject.Id + "')]");
            if (objectUpdate != null)
                return objectUpdate;

            var updatesContainer = (XmlElement)Response.SelectSingleNode("additional-server-updates") ?? AppendElement(Response, "additional-server-updates", null);
            var elt = AppendElement(updatesContainer, "object", null);
            elt.SetAttribute("class", cachedObject.Class.Name);
            elt.SetAttribute("id", cachedObject.Id.ToString());
            if (cachedObject.IsDeleted)
                elt.SetAttribute("state", DeletedState);
            else if (cachedObject.IsNew)
                elt.SetAttribute("state", CreatedState);
            else
                elt.SetAttribute("state", ModifiedState);

            return elt;
        }

        private static XmlElement SelectSourcePropertyUpdate(XmlElement sourceObjectUpdate, MetadataProperty property)
        {
            // A null source object means the client sent nothing for this object, so every
            // property counts as unsent.
            return (XmlElement)(sourceObjectUpdate == null ? null : sourceObjectUpdate.SelectSingleNode(property.Name));
        }

        /// <summary>
        /// Reports each modified link or user-field property whose value differs from what the
        /// request sent. The response element is created lazily, so an object with nothing to
        /// report adds nothing. Example: the request sent link text " 42 ", which is trimmed to
        /// "42"; if the cached object's string value is also "42", the property is skipped,
        /// otherwise a link element carrying the server value is appended.
        /// </summary>
        private void TryAppendAdditionalUpdates(DataObject cachedObject, XmlElement sourceObjectUpdate)
        {
            XmlElement addObjectUpdate = null;
            foreach (MetadataProperty property in cachedObject.Class.Properties)
            {
                if (cachedObject.IsPropertyModified(property) && (property.IsLink || property.IsUserField))
                {
                    var sourcePropertyUpdate = SelectSourcePropertyUpdate(sourceObjectUpdate, property);
                    if (sourcePropertyUpdate != null)
                    {
                        var sourceStrValue = XmlUtils.GetOwnText(sourcePropertyUpdate);
                        // Only link text is trimmed, matching the trimming GetLinkProperty applied
                        // when it set the link; data values are compared exactly as sent.
                        if (property.IsLink && !string.IsNullOrEmpty(sourceStrValue))
                            sourceStrValue = sourceStrValue.Trim();

                        if (sourceStrValue == GetPropertyXStrValue(cachedObject, property))
                            continue;
                    }

                    // Created at most once per object, and only when a property actually needs
                    // reporting.
                    if (addObjectUpdate == null)
                        addObjectUpdate = EnsureAdditionalObjectUpdate(cachedObject);

                    if (property.IsLink)
                        AppendLinkPropertyElement(addObjectUpdate, cachedObject, property, false);
                    else if (property.IsUserField)
                        AppendDataPropertyElement(addObjectUpdate, cachedObject, property);
                }
            }
        }

        /// <summary>
        /// An object created by a handler, so absent from the request, gets an explicit created
        /// element even when it has no properties to report. A client-created object only gets an
        /// element if the server changed one of its properties.
        /// </summary>
        private void TryAppendAdditionalCreation(DataObject cachedObject, XmlElement sourceObjectUpdate)
        {
            if (sourceObjectUpdate == null)
                EnsureAdditionalObjectUpdate(cachedObject).SetAttribute("state", CreatedState);
            TryAppendAdditionalUpdates(cachedObject, sourceObjectUpdate);
        }

        private void TryAppendAdditionalDeletion(DataObject cachedObject, XmlElement sourceObjectUpdate)
        {
            // A deletion the client requested itself is not echoed back. Any other deletion,
            // including of an object the client created or modified, is reported with deleted
            // state.
            if (sourceObjectUpdate != null && sourceObjectUpdate.GetAttribute("state") == DeletedState)
                return;

            XmlElement addObjectUpdate = EnsureAdditionalObjectUpdate(cachedObject);
            addObjectUpdate.SetAttribute("state", DeletedState);
        }

        /// <summary>
        /// External links are queried one deleted object at a time. The first deleted object
        /// referenced by any non-empty link throws, naming its class caption.
        /// </summary>
        private void ValidateThatAllDeletingObjectsHasNoExternalLinks()
        {
            var cachedObjects = new DataObjectList();
            Session.QueryCachedObjects(cachedObjects);
            foreach (DataObject obj in cachedObjects)
            {
                if (!obj.IsDeleted) continue;
                DataObjectExternalLinks links = Session.QueryExternalLinks(new DataObject[]{obj})[0];
                foreach (DataObjectExternalLink link in links.Links)
                {
                    if (link.Objects.Length > 0)
                        throw new ObnoDexException(string.Format("Объект \"{0}\" не может быть удален, так как он используется в других объектах.", obj.Class.Caption));
                }
            }
        }

        private bool IsRefIntegrityEnabled()
        {
            // Reads check-ref-integrity from the application config root. A missing attribute
            // defaults to "false", and only the exact string "true" enables the check.
            return GetAttribute((XmlElement)(Session.Application.Settings.Config.SourceNode), "check-ref-integrity", "false") == "true";
        }

        /// <summary>
        /// Writes one _UpdateLog row for an object copy. It first remaps old client ids to server
        /// ids, then fetches a major/minor log id pair. Finally it inserts class, id, state, user
        /// account, client address, context name, local time and the element XML.
        /// </summary>
        private void AddUpdateLog(XmlElement objectElement)
        {
            var objectClassName = NeedAttribute(objectElement, "class");
            var objectId = NeedAttribute(objectElement, "id");
            var requestOperation = NeedAttribute(objectElement, "state");
            DateTime updateTime = DateTime.Now;

            if (FIdMappingElement != null)
            {
                // If the object's own id is a mapped old id, it is replaced both in the logged row
                // and in the logged XML.
                XmlElement idMappingElement = FindElementByAttribute(FIdMappingElement, "//id", "old", objectId);
                if (idMappingElement != null)
                {
                    objectId = NeedAttribute(idMappingElement, "new");
                    objectElement.SetAttribute("id", objectId);
                }

                // Nested object elements are rewritten one mapping pair at a time; each pair
                // updates only the first element found carrying that old id.
                var allMappingElements = FIdMappingElement.SelectNodes("//id");
                foreach (XmlElement idMappingElement2 in allMappingElements)
                {
                    var newIdAtt = NeedAttribute(idMappingElement2, "new");
                    var oldIdAtt = NeedAttribute(idMappingElement2, "old");
                    var dependingObjElement = FindElementByAttribute(objectElement, "//object", "id", oldIdAtt);
                    if (dependingObjElement != null)
                        dependingObjElement.SetAttribute("id", newIdAtt);
                }
            }

            long majorUpdateId;
            long minorUpdateId;
            // Costs one remote query per logged object.
            GetNewUpdateLogId(out majorUpdateId, out minorUpdateId);

            string requestXml;
            if (objectElement != null)
                requestXml = objectElement.OuterXml;
            else
                requestXml = "<object class='" + objectClassName + "' id='" + objectId + "' state='" + requestOperation + "'/>";

            // Order must match both the column list and the DataType array below: two Bigint ids,
            // six strings, the DateTime, then the XML as Text.
            object[] parameterValues = new object[] {majorUpdateId, minorUpdateId, objectClassName, objectId, requestOperation, CurrentUser.Account, ClientIpAddress, CurrentUser.ContextName, updateTime, requestXml};

            using (Sydaza.InDbs.InDbCommand cmd = Session.Db.CreateCommand(
                "INSERT INTO [_UpdateLog] ([MajorID], [MinorID], [ClassName], [ObjectID], [Operation], [UserAccount], [RemoteAddress], [ContextName], [UpdateTime], [UpdateXML])"+
                "VALUES (?, ?, ?, ?, ?, ?, ?, ?, ?, ?)", new Sydaza.InDbs.DataType[] {Sydaza.InDbs.DataType.Bigint, Sydaza.InDbs.DataType.Bigint, Sydaza.InDbs.DataType.String, Sydaza.InDbs.DataType.String, Sydaza.InDbs.DataType.String, Sydaza.InDbs.DataType.String, Sydaza.InDbs.DataType.String, Sydaza.InDbs.DataType.String, Sydaza.InDbs.DataType.DateTime, Sydaza.InDbs.DataType.Text}))
            {
                cmd.Execute(parameterValues);
            }
        }

        /// <summary>
        /// Requests a fresh log id pair by sending a GenerateUpdateLogId element carrying the
        /// application id. GetAttribute returns an empty string for a missing attribute, so
        /// long.Parse throws if MajorId or MinorId is absent or not numeric.
        /// </summary>
        private void GetNewUpdateLogId(out long majorUpdateId, out long minorUpdateId)
        {
            XmlDocument queryDoc = new XmlDocument();
            queryDoc.AppendChild(queryDoc.CreateElement("GenerateUpdateLogId"));
            queryDoc.DocumentElement.SetAttribute("AppID", Session.Application.Id);

            Sydaza.ObnoDex.Runtime.CentralServer.CentralServerClient client = new Sydaza.ObnoDex.Runtime.CentralServer.CentralServerClient();
            XmlDocument result = client.Query(queryDoc, Session.Application.CentralServerAddress);

            majorUpdateId = long.Parse(result.DocumentElement.GetAttribute("MajorId"));
            minorUpdateId = long.Parse(result.DocumentElement.GetAttribute("MinorId"));
        }

        /// <summary>
        /// Dispatches on the state attribute. Any state other than created, modified or deleted
        /// maps to Get, and then neither the element nor its children are applied.
        /// </summary>
        private void UpdateObject(string objectClassPath, string objectId, DataObject parentObjectData, XmlElement objectElement)
        {
            ClassOperation classOperation = GetClassOperationFromUpdateState(NeedAttribute(objectElement, "state"));
            switch (classOperation)
            {
                case ClassOperation.Create:
                    InsertObject(objectClassPath, objectId, parentObjectData, objectElement);
                    break;
                case ClassOperation.Modify:
                    ModifyObject(objectClassPath, objectId, objectElement);
                    break;
                case ClassOperation.Delete:
                    DeleteObject(objectClassPath, objectId);
                    break;
            }
        }

        /// <summary>
        /// Registers the object under the id already assigned by GenerateIdsForCreatedObjects and
        /// fills its non-aggregation properties. It links the object to its aggregating parent
        /// before descending into its own aggregations, so children receive it as their parent.
        /// </summary>
        private void InsertObject(string objectClassPath, string objectId, DataObject parentObjectData, XmlNode objectElement)
        {
            DataObject objectData = Session[NeedMetadataClass(ClassPath.GetClassName(objectClassPath))].AddExisting(new DataId(objectId));
            FillProperties(objectData, SelectPropertyElements(objectElement, "*"));

            if (parentObjectData != null)
            {
                // The child's back-link property is found through the parent class's child entry
                // for this class: the property of its aggregation reference's association.
                MetadataProperty linkProperty2Parent = parentObjectData.Class.Childs.Need(objectData.Class).AggregationRef.Association.Property;
                ((LinkProperty)objectData[linkProperty2Parent]).Value = parentObjectData;
            }

            UpdateChildren(objectClassPath, objectData, objectElement);
        }

        /// <summary>
        /// Maps the id first, in case the element still carries an old client id. An element with
        /// no property children only descends into its aggregations.
        /// </summary>
        private void ModifyObject(string objectClassPath, string objectId, XmlNode objectElement)
        {
            objectId = MapId(objectId);
            DataObject objectData = Session[NeedMetadataClass(ClassPath.GetClassName(objectClassPath))][new DataId(objectId)];
            XmlElement[] properties = SelectPropertyElements(objectElement, "*");
            if (properties.Length > 0)
                FillProperties(objectData, properties);
            UpdateChildren(objectClassPath, objectData, objectElement);
        }

        private void DeleteObject(string classPath, string id)
        {
            // A deleted object's aggregation elements are never visited, so any child updates sent
            // beneath it are ignored.
            Session[ClassPath.GetClassName(classPath)][new DataId(MapId(id))].Delete();
        }

        /// <summary>
        /// Searches only the direct id children of the mapping element. An unknown id comes back
        /// unchanged, and so does every id when there is no mapping element.
        /// </summary>
        private string MapId(string id)
        {
            if (FIdMappingElement == null)
                return id;
            var idElement = FindElementByAttribute(FIdMappingElement, "id", "old", id);
            return idElement != null ? NeedAttribute(idElement, "new") : id;
        }

        /// <summary>
        /// Returns the first selected element whose attribute is present and equals value exactly,
        /// or null if none matches.
        /// </summary>
        private static XmlElement FindElementByAttribute(XmlNode context, string path, string attributeName, string value)
        {
            foreach (XmlNode node in context.SelectNodes(path))
            {
                var element = node as XmlElement;
                if (element != null && element.HasAttribute(attributeName) && element.GetAttribute(attributeName) == value)
                    return element;
            }
            return null;
        }

        /// <summary>
        /// Returns an array copy of the selected elements minus aggregation containers, so callers
        /// can remove children while iterating over it.
        /// </summary>
        private static XmlElement[] SelectPropertyElements(XmlNode parentElement, string propertyFilter)
        {
            var result = new List<XmlElement>();
            foreach (XmlElement propertyElement in parentElement.SelectNodes(propertyFilter))
            {
                if (propertyElement.Name != "aggregation")
                    result.Add(propertyElement);
            }
            return result.ToArray();
        }

        private static string GetChildrenClassName(XmlElement aggregationElement)
        {
            return NeedAttribute(aggregationElement, "role");
        }

        /// <summary>
        /// Child class paths append the aggregation role; for example, path "Order" with role
        /// "Lines" gives "Order.Lines". The parent object is passed down so InsertObject can set
        /// the child's back-link.
        /// </summary>
        private void UpdateChildren(string parentClassPath, DataObject parentObjectData, XmlNode parentObjectElement)
        {
            foreach (XmlElement childrenElement in parentObjectElement.SelectNodes("aggregation"))
            {
                var childrenClassPath = parentClassPath + '.' + GetChildrenClassName(childrenElement);
                foreach (XmlElement childElement in childrenElement.SelectNodes("object"))
                    UpdateObject(childrenClassPath, NeedAttribute(childElement, "id"), parentObjectData, childElement);
            }
        }

        private static bool IsVirtualProperty(MetadataProperty property)
        {
            return ((XmlElement)property.SourceNode).GetAttribute("is-virtual") == "true";
        }

        /// <summary>
        /// The name comparison ignores case, so a selector element whose case differs from the
        /// metadata name still matches.
        /// </summary>
        private static XmlElement FindElement(IEnumerable<XmlElement> elements, string name)
        {
            foreach (XmlElement elt in elements)
            {
                if (string.Equals(elt.Name, name, StringComparison.InvariantCultureIgnoreCase))
                    return elt;
            }
            return null;
        }

        /// <summary>
        /// Sets each property from its element's own text and skips virtual properties. Links
        /// resolve to objects, and other values are parsed by the property's ValueFromXStr. The
        /// full element list is passed on so a link can read its selector from a sibling element.
        /// </summary>
        private void FillProperties(DataObject objectData, IEnumerable<XmlElement> propertyElements)
        {
            foreach (XmlElement propertyElement in propertyElements)
            {
                MetadataProperty property = objectData.Class.Properties.Need(propertyElement.Name);
                if (IsVirtualProperty(property))
                    continue;
                string propertyValue = GetOwnText(propertyElement);
                if (property.IsLink)
                    ((LinkProperty)objectData[property]).Value = GetLinkProperty(objectData, property, propertyValue, propertyElements);
                else
                    objectData[property].UntypedValue = property.ValueFromXStr(Session, propertyValue);
            }
        }

        /// <summary>
        /// Null, blank or "{{null}}" text clears the link. With a single referenced class, the id
        /// is looked up in that class. Otherwise the selector value sent in the same request picks
        /// the class. Failing that, each referenced class is queried by id in order and the first
        /// hit wins; if no class holds the id, it throws.
        /// </summary>
        private DataObject GetLinkProperty(DataObject objectData, MetadataProperty property, string propertyValue, IEnumerable<XmlElement> propertyElements)
        {
            if (propertyValue == null) return null;
            propertyValue = propertyValue.Trim();
            if (propertyValue == "{{null}}" || string.IsNullOrEmpty(propertyValue.Trim()))
                return null;

            var id = new DataId(propertyValue);

            if (property.Association.Refs.Count == 1)
                return Session[property.Association.Refs[0].RefClass][id];

            var selectorMetadata = property.Association.Selector;
            var selectorElement = FindElement(propertyElements, selectorMetadata.Name);
            if (selectorElement != null)
            {
                var selectorValue = selectorMetadata.ValueFromXStr(Session, GetOwnText(selectorElement));
                MetadataAssociationRef linkedClass = property.Association.Refs.FindBySelectorValue(selectorValue);
                if (linkedClass != null)
                    return Session[linkedClass.RefClass][id];
            }

            foreach (MetadataAssociationRef refClass in property.Association.Refs)
            {
                DataObject linkedObject = Session[refClass.RefClass].QueryObject(string.Empty, id);
                if (DataObject.Assigned(linkedObject))
                    return linkedObject;
            }
            throw new ObnoDexException(string.Format("Ошибка изменения свойства \"{0}\" объекта \"{1}\"[{2}]: невозможно определить класс связанного объекта, так как запрос не содержит значения селектора связи.", property.Name, objectData.Class.Name, objectData.Id));
        }

        /// <summary>
        /// An unrecognised state yields Get, which UpdateObject does not apply and CheckDenies does
        /// not permission-check.
        /// </summary>
        private static ClassOperation GetClassOperationFromUpdateState(string state)
        {
            switch (state)
            {
                case CreatedState:
                    return ClassOperation.Create;
                case ModifiedState:
                    return ClassOperation.Modify;
                case DeletedState:
                    return ClassOperation.Delete;
            }

            return ClassOperation.Get;
        }

        /// <summary>
        /// Skipped entirely unless NeedValidation is true. A top-level path (one equal to the class
        /// name) must belong to a root class. Create and delete need class permission; modify needs
        /// modify permission on every property element sent. The check then recurses into
        /// aggregations with extended class paths.
        /// </summary>
        private void CheckDenies(string objectClassPath, XmlElement objectElement)
        {
            if (!NeedValidation())
                return;

            MetadataClass objectClass = NeedMetadataClass(ClassPath.GetClassName(objectClassPath));
            bool isObjectRoot = objectClass.Name == objectClassPath;
            if (isObjectRoot && !objectClass.IsRoot)
                throw new ObnoDexException(string.Format("Класс \"{0}\"' не является корневым.", objectClass.Name));

            var operation = GetClassOperationFromUpdateState(NeedAttribute(objectElement, "state"));
            if (operation == ClassOperation.Create || operation == ClassOperation.Delete)
            {
                if (!ClassOperationEnabled(objectClassPath, operation))
                    throw new ObnoDexException(string.Format("Нет прав на выполнение операции \"{0}\" над объектом класса \"{1}\".", operation, objectClassPath));
            }
            else if (operation == ClassOperation.Modify)
            {
                XmlElement[] propertyElements = SelectPropertyElements(objectElement, "*");
                if (propertyElements.Length > 0)
                {
                    foreach (XmlElement propertyElement in propertyElements)
                    {
                        var propertyName = propertyElement.Name;
                        if (!PropertyOperationEnabled(objectClassPath, propertyName, PropertyOperation.Modify))
                            throw new ObnoDexException(string.Format("Нет прав на выполнение операции \"{0}\" над свойством \"{1}\" объекта класса \"{2}\".", operation, propertyName, objectClassPath));
                    }
                }
            }

            foreach (XmlElement childrenElt in objectElement.SelectNodes("aggregation"))
            {
                var childrenClassPath = objectClassPath + "." + GetChildrenClassName(childrenElt);
                foreach (XmlElement childElt in childrenElt.SelectNodes("object"))
                    CheckDenies(childrenClassPath, childElt);
            }
        }

        /// <summary>
        /// Selects created objects at every depth, except those whose need-id-mapping is present
        /// with a value other than "true". Each gets a session-generated id, recorded as an old/new
        /// pair. Objects marked by virtual aggregation already carry generated ids and are skipped.
        /// </summary>
        private void GenerateIdsForCreatedObjects(XmlNode requestElement)
        {
            var createdObjects = requestElement.SelectNodes("//object[((@need-id-mapping='true')or(not(@need-id-mapping))) and @state='created']");

            foreach (XmlElement objElt in createdObjects)
            {
                if (GetBoolAttribute(objElt, "is-virtual-aggregation") == true)
                    continue;
                string oldId = NeedAttribute(objElt, "id");
                string newId = Session.GenerateId().ToString();
                AddIdMapping(oldId, newId);
                objElt.SetAttribute("id", newId);
            }

            // Runs only after all new ids exist, so a link to any created object in the batch is
            // rewritten regardless of document order. The owning class is read from the parent
            // object element.
            var propertyElements = SelectPropertyElements(requestElement, "//object/*");
            foreach (XmlElement propElt in propertyElements)
            {
                var objClass = NeedMetadataClass(NeedAttribute((XmlElement)propElt.ParentNode, "class"));
                var propMetadata = objClass.Properties.Need(propElt.Name);
                if (propMetadata.IsLink)
                    ReplaceOwnText(propElt, MapId(GetOwnText(propElt)));
            }
        }

        /// <summary>
        /// Each mapping is an id element with old and new attributes under the response, later read
        /// by MapId and AddUpdateLog.
        /// </summary>
        private void AddIdMapping(string oldId, string newId)
        {
            var idMappingElement = XmlUtils.AppendElement(FIdMappingElement, "id");
            idMappingElement.SetAttribute("old", oldId);
            idMappingElement.SetAttribute("new", newId);
        }

        /// <summary>
        /// Handles only the direct object children of the container; deeper levels are reached
        /// through AppendVirtualPropsUpdateXml.
        /// </summary>
        private void GenerateVirtualPropsUpdateXml(XmlNode objectContainerElement)
        {
            XmlNodeList objects = objectContainerElement.SelectNodes("object");
            foreach (XmlElement obj in objects)
                AppendVirtualPropsUpdateXml(obj);
        }

        /// <summary>
        /// Moves each virtual property out of the object element. When metadata names a
        /// virtual-aggregation role, the value is copied to a child object under that aggregation.
        /// In every case the property element is removed, so later steps never apply it directly.
        /// </summary>
        private void AppendVirtualPropsUpdateXml(XmlElement objectElement)
        {
            MetadataClass objectClass = NeedMetadataClass(NeedAttribute(objectElement, "class"));
            string objectId = NeedAttribute(objectElement, "id");

            XmlElement[] propertyElements = SelectPropertyElements(objectElement, "*");
            foreach (XmlElement propertyElement in propertyElements)
            {
                MetadataProperty property = objectClass.AllProperties.Need(propertyElement.Name);
                XmlElement propertyElt = (XmlElement)property.SourceNode;
                if (propertyElt.GetAttribute("is-virtual") != "true")
                    continue;

                string aggregationRole = propertyElt.GetAttribute("virtual-aggregation");

                if (!string.IsNullOrEmpty(aggregationRole))
                    AppendVirtualAggregation(objectElement, objectClass, propertyElement, propertyElt, aggregationRole, objectId);

                objectElement.RemoveChild(propertyElement);
            }

            // Runs after the removals, so virtual aggregation objects appended above are processed
            // as well.
            foreach (XmlElement child in objectElement.SelectNodes("aggregation"))
                GenerateVirtualPropsUpdateXml(child);
        }

        /// <summary>
        /// Finds or creates the aggregation with the given role, then finds the ref-class object
        /// within it. If none is found, it queries for a stored object whose ref-property equals
        /// this object's id: the first match is marked modified, otherwise a new object with a new
        /// session id is marked created. The virtual value then replaces any element named by
        /// virtual-ref-property on that object.
        /// </summary>
        private void AppendVirtualAggregation(XmlElement objectDataElement, MetadataClass objectClass, XmlElement propertyDataElement, XmlElement propertyMetadataElement, string aggregationRole, string objectId)
        {
            var objectElt = (XmlElement)objectClass.SourceNode;

            XmlElement aggregationDataElement = (XmlElement)objectDataElement.SelectSingleNode("aggregation[@role='" + aggregationRole + "']") ?? AppendChildrenContainerElement(objectDataElement, aggregationRole);

            XmlElement aggregationMetadataElement = (XmlElement)objectElt.SelectSingleNode("aggregation[@role='" + aggregationRole + "']");
            // The class metadata must declare an aggregation for the role; otherwise it throws.
            if (aggregationMetadataElement == null)
                throw new ObnoDexException(string.Format("Метаданные класса \"{0}\" не содержат обязательный элемент \"aggregation\" с ролью \"{1}\".", objectClass.Name, aggregationRole));

            string refClassName = NeedAttribute(aggregationMetadataElement, "ref-class");
            string refPropertyName = NeedAttribute(aggregationMetadataElement, "ref-property");

            XmlElement refObjectElement = (XmlElement)aggregationDataElement.SelectSingleNode("object[@class='" + refClassName + "']");
            if (refObjectElement == null)
            {
                DataObjectList refObjects = Session[refClassName].Query(string.Empty, refPropertyName + "=?", new object[]{objectId});
                string refObjectState;
                string refObjectId;
                if (refObjects.Count > 0)
                {
                    refObjectState = ModifiedState;
                    refObjectId = refObjects[0].Id.ToString();
                }
                else
                {
                    refObjectState = CreatedState;
                    refObjectId = Session.GenerateId().ToString();
                }
                refObjectElement = AppendUpdateObjectElement(aggregationDataElement, aggregationRole, refObjectId, refObjectState);
                // Marks the object so that GenerateIdsForCreatedObjects checks this attribute and
                // keeps the id generated here.
                refObjectElement.SetAttribute("is-virtual-aggregation", true.ToString());
            }

            string refPropertyToSet = propertyMetadataElement.GetAttribute("virtual-ref-property");
            XmlElement existingPropertyToSet = (XmlElement)refObjectElement.SelectSingleNode(refPropertyToSet);
            if (existingPropertyToSet != null)
                refObjectElement.RemoveChild(existingPropertyToSet);
            AppendElement(refObjectElement, refPropertyToSet, GetOwnText(propertyDataElement));
        }

        private static XmlElement AppendUpdateObjectElement(XmlElement objectsContainerElement, string className, string objectId, string state)
        {
            XmlElement elt = AppendElement(objectsContainerElement, "object", string.Empty);
            elt.SetAttribute("class", className);
            elt.SetAttribute("id", objectId);
            elt.SetAttribute("state", state);
            return elt;
        }

        private static XmlElement AppendChildrenContainerElement(XmlElement objectElement, string aggregationRole)
        {
            XmlElement elt = AppendElement(objectElement, "aggregation", string.Empty);
            elt.SetAttribute("role", aggregationRole);
            return elt;
        }
    }
}
