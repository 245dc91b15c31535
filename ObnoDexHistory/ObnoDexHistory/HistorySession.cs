/*
 * Tracks the history-class copy that currently stands for each actual object (a copy whose
 * HistoryEndDate is null) and uses these copies to archive objects and their related records.
 * EnsureCurrentArcCopiesInCache is the core: it checks the cache, loads existing open copies from
 * storage in batches, and creates the missing ones. CreateCurrentArcCopy fills a new copy's values
 * and links and recursively ensures copies for its history-enabled children and link targets, so
 * the cache must be filled before links are resolved. PutObjectToArchive closes the refreshed
 * current copy, clones it into a new current copy, re-keys the cache and writes HistoryInfoLink
 * records driven by the history class's XML source node. GetInfoLinksXml reads those records back,
 * sorts them and renders them as XML.
 */
using System;
using System.Collections;
using System.Xml;
using Sydaza.Utils;
using Sydaza.ObnoDex.Runtime;
using System.Diagnostics;
using System.Collections.Generic;
using System.Text;

namespace ObnoDexHistory
{
    public class HistorySession
    {
        /// <summary>
        /// Maps the key from GetCacheKey to the history object currently standing for that actual
        /// object; the Add and Update methods fill it and nothing here removes entries.
        /// </summary>
        private readonly Dictionary<string, DataObject> FCurrentArcCopyCache = new Dictionary<string, DataObject>();

        /// <summary>
        /// Joins the Id's string form and the class name with no separator; an Id whose text is 42
        /// with class Partner gives "42Partner".
        /// </summary>
        private static string GetCacheKey(DataObject actualObject)
        {
            return string.Concat(actualObject.Id, actualObject.Class.Name);
        }

        /// <summary>
        /// Dictionary.Add throws if the actual object is already cached, and a history object with
        /// no actual object raises a generic Exception.
        /// </summary>
        private void AddCurrentArcCopyToCache(DataObject historyObject)
        {
            DataObject actualObject = HistoryUtils.FindActualObject(historyObject);

            if (DataObject.Assigned(actualObject))
                FCurrentArcCopyCache.Add(GetCacheKey(actualObject), historyObject);
            else
                throw new Exception("1");
        }

        /// <summary>
        /// Unlike the Add variant, this overwrites an existing entry and does nothing when no
        /// actual object is found; the second parameter gives it the callback shape used by
        /// VisitObjectWithChildren in PutObjectToArchive.
        /// </summary>
        private void UpdateCurrentArcCopyInCache(DataObject historyObject, object fake)
        {
            DataObject actualObject = HistoryUtils.FindActualObject(historyObject);

            if (DataObject.Assigned(actualObject))
                FCurrentArcCopyCache[GetCacheKey(actualObject)] = historyObject;
        }

        private DataObject FindCurrentArcCopyInCache(DataObject actualObject)
        {
            DataObject result;
            // TryGetValue leaves result null on a miss, so callers get null rather than an
            // exception.
            FCurrentArcCopyCache.TryGetValue(GetCacheKey(actualObject), out result);

            return result;
        }

        /// <summary>
        /// Data properties are copied as is; each non-selector link is redirected to the linked
        /// object's own current copy, which may create that copy and recurse into its links. Links
        /// to unassigned objects, objects in error, or classes without history are cleared. A copy
        /// with no actual object is left unchanged.
        /// </summary>
        private void UpdateCurrentArcCopyDataValuesAndLinks(DataObject currentArcCopy)
        {
            DataObject actualObject = HistoryUtils.FindActualObject(currentArcCopy);
            if (!DataObject.Assigned(actualObject))
                return;

            foreach (MetadataProperty prop in actualObject.Class.Properties)
            {
                if (prop.IsData)
                {
                    currentArcCopy[prop.Name].UntypedValue = actualObject[prop.Name].UntypedValue;
                }
                else if (prop.IsLink && !prop.IsSelector)
                {
                    var linkedActualObject = ((LinkProperty)actualObject[prop.Name]).Value;
                    if (!DataObject.Assigned(linkedActualObject) || linkedActualObject.IsError || !HistoryUtils.SupportsHistory(linkedActualObject.Class))
                        currentArcCopy[prop.Name].Clear();
                    else
                        currentArcCopy[prop.Name].UntypedValue = EnsureCurrentArcCopyInCache(linkedActualObject);
                }
            }
        }

        private DataObject CreateCurrentArcCopy(DataObject actualObject)
        {
            // The new object belongs to the history class of the actual object and gets a
            // back-link to it.
            DataObject currentArcCopy = actualObject.Storage.Session[HistoryUtils.GetHistoryClass(actualObject.Class)].AddNew();
            HistoryUtils.SetActualObject(currentArcCopy, actualObject);

            // Both dates are cleared so the copy counts as current, which matches the IS NULL
            // condition used when searching storage for open copies.
            currentArcCopy["HistoryBeginDate"].Clear();
            currentArcCopy["HistoryEndDate"].Clear();

            // The copy is cached before links are filled so that a chain of links leading back to
            // this object finds it instead of creating a second copy.
            AddCurrentArcCopyToCache(currentArcCopy);
            UpdateCurrentArcCopyDataValuesAndLinks(currentArcCopy);

            // Children whose class has no history get no copies.
            foreach (MetadataChildRef childRef in actualObject.Class.Childs)
            {
                if (!HistoryUtils.SupportsHistory(childRef.ChildClass))
                    continue;
                EnsureCurrentArcCopiesInCache(new ObnoDexObjects(actualObject.GetChilds(childRef), childRef.ChildClass));
            }

            return currentArcCopy;
        }

        /// <summary>
        /// Holds DataObjects that all share one metadata class; it is used for batching and for
        /// building quoted id lists for IN clauses.
        /// </summary>
        internal class ObnoDexObjects
        {
            public ObnoDexObjects(MetadataClass metaClass)
            {
                Debug.Assert(metaClass != null, "List class can't be null.");
                FClass = metaClass;
            }

            public ObnoDexObjects(DataObject obj)
                : this(obj.Class)
            {
                Add(obj);
            }

            public ObnoDexObjects(IDataObjectList objectList, MetadataClass metaClass)
                : this(metaClass)
            {
                for (int i = 0; i < objectList.Count; ++i)
                    Add(objectList[i]);
            }

            private static string DefaultObjectView(DataObject obj)
            {
                return string.Format("{0}[{1}]", obj.Class.Name, obj.Id);
            }

            /// <summary>
            /// A mismatched class raises an exception; the null check is only a debug assertion.
            /// </summary>
            public void Add(DataObject obj)
            {
                Debug.Assert(obj != null, "Can't add null object");
                if (obj.Class != FClass)
                    throw new Exception(string.Format("Can't add object {0} to list with class {1}", DefaultObjectView(obj), FClass.Name));

                FObjects.Add(obj);
            }

            public void Add(IDataObjectList objects)
            {
                foreach (DataObject obj in objects)
                    Add(obj);
            }

            public int Count { get { return FObjects.Count; } }

            public DataObject this[int index] { get { return (DataObject)FObjects[index]; } }

            public MetadataClass MetaClass { get { return FClass; } }

            /// <summary>
            /// Ids 5 and 7 give "'5', '7'"; an empty list gives "''", so an IN clause built from it
            /// still contains one item.
            /// </summary>
            public String GetQueryIDs()
            {
                if (Count == 0)
                    return "''";

                StringBuilder sb = new StringBuilder();
                sb.AppendFormat("'{0}'", this[0].Id);
                for (int i = 1; i < Count; ++i)
                    sb.AppendFormat(", '{0}'", this[i].Id);

                return sb.ToString();
            }

            private readonly MetadataClass FClass;
            private readonly ArrayList FObjects = new ArrayList();
        }

        /// <summary>
        /// Returns one history copy per input object, but cache hits come first and newly found or
        /// created copies follow, so the order matches the input only when all or none were cached.
        /// </summary>
        private ObnoDexObjects EnsureCurrentArcCopiesInCache(ObnoDexObjects actualObjects)
        {
            // Caps how many ids go into one IN list.
            const int maxObjectsInQueryAttemptCount = 1000;

            MetadataClass historyClass = HistoryUtils.GetHistoryClass(actualObjects.MetaClass);
            ObnoDexObjects result = new ObnoDexObjects(historyClass);
            ObnoDexObjects objectsThatNeedToCreateCurrentArcCopies = new ObnoDexObjects(actualObjects.MetaClass);

            for (int i = 0; i < actualObjects.Count; ++i)
            {
                DataObject currentArcCopy = FindCurrentArcCopyInCache(actualObjects[i]);
                if (DataObject.Assigned(currentArcCopy))
                {
                    result.Add(currentArcCopy);
                }
                else
                {
                    objectsThatNeedToCreateCurrentArcCopies.Add(actualObjects[i]);
                }
            }

            // This also keeps the next line from indexing an empty list.
            if (objectsThatNeedToCreateCurrentArcCopies.Count == 0)
                return result;

            // The query for the whole batch runs in the session of the first input object.
            var session = actualObjects[0].Session;

            Hashtable createdCurrentArcCopies = new Hashtable();
            var sb = new StringBuilder();

            // With 2500 objects, the batches start at offsets 0, 1000 and 2000 and hold 1000, 1000
            // and 500 ids.
            for (int offset = 0; offset < objectsThatNeedToCreateCurrentArcCopies.Count; offset += maxObjectsInQueryAttemptCount)
            {
                sb.Length = 0;
                for (int index = offset; index < offset + maxObjectsInQueryAttemptCount && index < objectsThatNeedToCreateCurrentArcCopies.Count; ++index)
                {
                    if (sb.Length > 0)
                        sb.Append(',');

                    sb.Append('\'');
                    sb.Append(objectsThatNeedToCreateCurrentArcCopies[index].Id.ToString());
                    sb.Append('\'');
                }

                if (sb.Length > 0)
                {
                    // Produces "HistoryActualObjectProperty IN ('..') AND HistoryEndDateProperty
                    // IS NULL", which selects the copies that are still open.
                    var query = string.Format("{0}Property IN ({1}) AND {2}Property IS NULL", "HistoryActualObject", sb, "HistoryEndDate");
                    foreach (DataObject leftCurrentArcCopy in session[historyClass].Query("<query-all-properties/>", query))
                    {
                        DataObject leftActualObject = HistoryUtils.FindActualObject(leftCurrentArcCopy);
                        // Open copies whose actual object cannot be found share the key
                        // DataId.Empty, so a second such copy also trips the duplicate check.
                        DataId id = DataObject.Assigned(leftActualObject) ? leftActualObject.Id : DataId.Empty;
                        // Two open copies for one actual object are treated as inconsistent data
                        // and stop the operation.
                        if (createdCurrentArcCopies.ContainsKey(id))
                        {
                            throw new Exception(string.Format("У объекта {0}[{1}] больше одной текущей архивной копии.",
                                actualObjects.MetaClass.Name, id));
                        }
                        createdCurrentArcCopies.Add(id, leftCurrentArcCopy);
                    }
                }
            }

            for (int i = 0; i < objectsThatNeedToCreateCurrentArcCopies.Count; ++i)
            {
                var currentActualObject = objectsThatNeedToCreateCurrentArcCopies[i];

                // The cache is checked again because creating a copy for an earlier object can
                // already have cached this one through links or children; adding it twice would
                // make Dictionary.Add throw.
                DataObject currentArcCopy = FindCurrentArcCopyInCache(currentActualObject);
                if (currentArcCopy == null)
                {
                    if (!createdCurrentArcCopies.ContainsKey(currentActualObject.Id))
                        currentArcCopy = CreateCurrentArcCopy(currentActualObject);
                    else
                    {
                        // A copy found in storage is cached as loaded; its values are refreshed
                        // only when GetCurrentArcCopy runs.
                        currentArcCopy = (DataObject)createdCurrentArcCopies[currentActualObject.Id];
                        AddCurrentArcCopyToCache(currentArcCopy);
                    }
                }

                result.Add(currentArcCopy);
            }

            return result;
        }

        /// <summary>
        /// A cache hit avoids building a list; otherwise the batch path runs on a one-element list,
        /// whose single result is at index 0.
        /// </summary>
        private DataObject EnsureCurrentArcCopyInCache(DataObject actualObject)
        {
            DataObject currentArcCopy = FindCurrentArcCopyInCache(actualObject);
            if (DataObject.Assigned(currentArcCopy))
                return currentArcCopy;

            return (EnsureCurrentArcCopiesInCache(new ObnoDexObjects(actualObject)))[0];
        }

        /// <summary>
        /// Each history-linked-class element of linkedNode names a class, a property and a kind.
        /// The objects of that class related to linkedObjects are collected, HistoryInfoLink
        /// records are written for their current copies, and the same element is then processed for
        /// the found objects, so nested elements describe chains of relations.
        /// </summary>
        private void ProcessLinkedObjects(DataObject historyObject, ObnoDexObjects linkedObjects, XmlNode linkedNode)
        {
            DataSession session = historyObject.Storage.Session;
            foreach (XmlNode linkedClassNode in linkedNode.SelectNodes("history-linked-class"))
            {
                MetadataClass linkedClass = session.Application.Metadata.Classes.Need(XmlUtils.GetAttr(linkedClassNode, "name"));
                string linkedProperty = XmlUtils.GetAttr(linkedClassNode, "property");
                string kind = XmlUtils.GetAttr(linkedClassNode, "kind");

                ObnoDexObjects linked = new ObnoDexObjects(linkedClass);
                // With kind "link", the code searches for objects whose property points at one of
                // linkedObjects; with any other kind, it follows the property forward from each
                // linked object.
                if (kind == "link")
                {
                    linked.Add(session[linkedClass.Name].Query("", String.Format("{0}Property in ({1})", linkedProperty, linkedObjects.GetQueryIDs())));
                }
                else
                {
                    for (int i = 0; i < linkedObjects.Count; ++i)
                    {
                        DataObject link = ((LinkProperty)linkedObjects[i][linkedProperty]).Value;

                        // Не смотря ни на что в linkedObjects могут попасть объекты с какибы линком,
                        // а на самом деле с совсем другим классом (например у партнера в историю объекта может попасть 
                        // документ в котором он является грузополучателем, и этого класса имеет свою связь)
                        if (!link.IsNull && link.Class == linkedClass)
                            linked.Add(link);
                    }
                }

                string infoClassName = XmlUtils.GetAttr(linkedClassNode, "info-class");
                // An empty info-class means objects are only traversed and no records are written.
                if (infoClassName != "")
                {
                    ObnoDexObjects linkedCurrentArcCopies = EnsureCurrentArcCopiesInCache(linked);
                    for (int i = 0; i < linkedCurrentArcCopies.Count; ++i)
                    {
                        DataObject linkedCurrentArcCopy = linkedCurrentArcCopies[i];
                        // Each record points from the related object's current copy (Target) to
                        // the archived copy (Linked); InfoID is left empty.
                        DataObject consumer = session["HistoryInfoLink"].AddNew();
                        consumer["TargetClass"].UntypedValue = linkedCurrentArcCopy.Class.Name;
                        consumer["TargetID"].UntypedValue = linkedCurrentArcCopy.Id.ToString();
                        consumer["LinkedClass"].UntypedValue = historyObject.Class.Name;
                        consumer["LinkedID"].UntypedValue = historyObject.Id.ToString();
                        consumer["InfoClass"].UntypedValue = infoClassName;
                        consumer["InfoID"].Clear();
                    }
                }

                // Recursion stops when nothing is found or when the element has no nested
                // history-linked-class elements.
                if (linked.Count > 0)
                    ProcessLinkedObjects(historyObject, linked, linkedClassNode);
            }
        }

        /// <summary>
        /// The new object is created in the same storage as the source copy and receives its
        /// contents, including child copies.
        /// </summary>
        private static DataObject CreateNewCurrentArcCopyFromCurrentArcCopy(DataObject currentArcCopy)
        {
            DataObject newCurrentArcCopy = currentArcCopy.Storage.AddNew();

            CopyCurrentArcCopyToNewArcCopy(currentArcCopy, newCurrentArcCopy, null);

            return newCurrentArcCopy;
        }

        /// <summary>
        /// Copies data and non-selector link values, skipping parentProperty so a cloned child is
        /// not pointed back at the old parent. Children are copied recursively into the new
        /// object's child lists.
        /// </summary>
        private static void CopyCurrentArcCopyToNewArcCopy(DataObject currentArcCopy, DataObject newArcCopy, MetadataProperty parentProperty)
        {
            foreach (MetadataProperty prop in currentArcCopy.Class.Properties)
            {
                // HistoryParent может быть только настоящим "наклдаднм" связанным полем, поэтому такой способ проверки 
                // является вполне корректным.
                if ((prop.IsData || prop.IsLink) && !prop.IsSelector && prop != parentProperty)
                    newArcCopy[prop].UntypedValue = currentArcCopy[prop].UntypedValue;
            }

            foreach (MetadataChildRef childRef in currentArcCopy.Class.Childs)
            {
                DataObjectChildList childObjs = currentArcCopy.GetChilds(childRef);
                DataObjectChildList newChildObjs = newArcCopy.GetChilds(childRef);
                // For children, the property to skip is the association property that refers to
                // their parent.
                parentProperty = childRef.AggregationRef.Association.Property;
                for (int j = 0; j < childObjs.Count; ++j)
                {
                    DataObject childObj = childObjs[j];
                    if (!childObj["HistoryEndDate"].IsNull)  //для удаленных объектов не проставляется конец жизни. 
                        continue;                            //это значит, что этот объект уже и так попал в историю путем удаления его из набора

                    //отбираем для входения в историю только текущие версии сх-ов
                    if (HistoryUtils.FindActualObject(childObj) == null)
                        continue;

                    // The new child is created in the new parent's list, then filled recursively
                    // with the child's own aggregation property excluded.
                    CopyCurrentArcCopyToNewArcCopy(childObj, newChildObjs.AddNew(), parentProperty);
                }
            }
        }

        /// <summary>
        /// Refreshes the values and links of the object's copy, then does the same for every
        /// history-enabled child down the aggregate, and returns the cached copy. Child copies
        /// whose actual child no longer exists are not touched here.
        /// </summary>
        public DataObject GetCurrentArcCopy(DataObject actualObject)
        {
            if (!HistoryUtils.SupportsHistory(actualObject.Class))
                throw new Exception(string.Format("Класс {0} не поддерживает историю", actualObject.Class.Name));

            UpdateCurrentArcCopyDataValuesAndLinks(EnsureCurrentArcCopyInCache(actualObject));

            foreach (MetadataChildRef childRef in actualObject.Class.Childs)
            {
                if (!HistoryUtils.SupportsHistory(childRef.ChildClass))
                    continue;

                ObnoDexObjects childs = new ObnoDexObjects(actualObject.GetChilds(childRef), childRef.ChildClass);
                // The batch call lets children without copies be found or created with one query
                // per 1000 ids, rather than one query per child in the recursive calls below.
                EnsureCurrentArcCopiesInCache(childs);
                for (int i = 0; i < childs.Count; i++)
                {
                    GetCurrentArcCopy(childs[i]);
                }
            }
            return FindCurrentArcCopyInCache(actualObject);
        }

        public DataObject PutObjectToArchive(DataObject actualObject, DateTime date)
        {
            if (!HistoryUtils.SupportsHistory(actualObject.Class))
                throw new Exception(string.Format("Класс {0} не поддерживает историю", actualObject.Class.Name));

            DataSession session = actualObject.Storage.Session;
            DataObject currentArcCopy = GetCurrentArcCopy(actualObject);

            // The clone is taken before stamping, so the new copy starts with the refreshed values
            // and no end date of its own.
            DataObject newCurrentArcCopy = CreateNewCurrentArcCopyFromCurrentArcCopy(currentArcCopy);

            // Archiving at time T closes the old copy tree with end date T and opens the new one
            // with begin date T, so consecutive copies meet at T.
            HistoryUtils.VisitObjectWithChildren<DateTime>(currentArcCopy, HistoryUtils.StampEndDate, date);
            HistoryUtils.VisitObjectWithChildren<DateTime>(newCurrentArcCopy, HistoryUtils.StampBeginDate, date);
            // The cache now maps each actual object in the tree to its new copy; the closed copies
            // stop being current.
            HistoryUtils.VisitObjectWithChildren<object>(newCurrentArcCopy, UpdateCurrentArcCopyInCache, null);

            // The history class's XML source provides the info-class for the archived copy and the
            // history-linked-class elements used below.
            XmlNode historyLinkedInfo = currentArcCopy.Class.SourceNode;
            string destInfo = XmlUtils.GetAttr(historyLinkedInfo, "info-class");
            // This record describes the archived copy itself, so it has no Linked side.
            DataObject destinationLink = session["HistoryInfoLink"].AddNew();
            destinationLink["TargetClass"].UntypedValue = currentArcCopy.Class.Name;
            destinationLink["TargetID"].UntypedValue = currentArcCopy.Id.ToString();
            destinationLink["LinkedClass"].Clear();
            destinationLink["LinkedID"].Clear();
            destinationLink["InfoClass"].UntypedValue = destInfo;
            destinationLink["InfoID"].Clear();

            // The related-object search starts from the actual object, and the records it writes
            // point back to the closed copy.
            ProcessLinkedObjects(currentArcCopy, new ObnoDexObjects(actualObject), historyLinkedInfo);

            return newCurrentArcCopy;
        }


        /// <summary>
        /// Returns only closed copies, those with a non-null HistoryEndDate, of the given actual
        /// object.
        /// </summary>
        public DataObjectList GetArcCopiesOfActualObject(DataObject actualObject)
        {
            if (!HistoryUtils.SupportsHistory(actualObject.Class))
                throw new Exception(string.Format("Класс {0} не поддерживает историю", actualObject.Class.Name));


            MetadataClass currentArcCopyClass = HistoryUtils.GetHistoryClass(actualObject.Class);
            return actualObject.Storage.Session[currentArcCopyClass.Name].Query("",
                string.Format("{0}='{1}' AND {2} IS NOT NULL", "HistoryActualObject", actualObject.Id, "HistoryEndDate"));
        }

        /// <summary>
        /// Gathers every copy of the actual object, open or closed, then every HistoryInfoLink
        /// record whose Target is one of them.
        /// </summary>
        private static ObnoDexObjects GetAllInfoLinksOfActualObject(DataSession session, MetadataClass actualObjectClass, DataId actualObjectId)
        {
            MetadataClass currentArchCopyClass = HistoryUtils.GetHistoryClass(actualObjectClass);
            ObnoDexObjects currentArchCopies = new ObnoDexObjects(session[currentArchCopyClass].
                Query("", String.Format("{0}='{1}'", "HistoryActualObject", actualObjectId)), currentArchCopyClass);

            MetadataClass infoLinkClass = actualObjectClass.Metadata.Classes.Need("HistoryInfoLink");
            DataObjectList infoLinks = session[infoLinkClass].Query("",
                string.Format("TargetClassProperty='{0}' AND TargetIDProperty in ({1})", currentArchCopies.MetaClass.Name,
                currentArchCopies.GetQueryIDs()));
            return new ObnoDexObjects(infoLinks, infoLinkClass);
        }

        public XmlDocument GetInfoLinksXml(DataObject actualObject)
        {
            return GetInfoLinksXml(actualObject.Session, actualObject.Class, actualObject.Id);
        }

        /// <summary>
        /// Builds an "InfoLinks" root with an ActualObjectExists flag and one InfoLink element per
        /// record, in sorted order.
        /// </summary>
        public XmlDocument GetInfoLinksXml(DataSession session, MetadataClass actualObjectClass, DataId actualObjectId)
        {
            ArrayList infoLinks = new ArrayList();
            ObnoDexObjects infoLinkList = GetAllInfoLinksOfActualObject(session, actualObjectClass, actualObjectId);
            for (int i = 0; i < infoLinkList.Count; ++i)
                infoLinks.Add(new InfoLink(infoLinkList[i]));

            infoLinks.Sort();

            XmlDocument xmlDoc = XmlUtils.CreateDocument("InfoLinks");

            DataObject actualObject = session[actualObjectClass].GetObject(actualObjectId);
            // History can outlive its actual object, so a deleted or erroneous object is reported
            // as not existing.
            bool actualObjectExists = DataObject.Assigned(actualObject) && !actualObject.IsError;
            xmlDoc.DocumentElement.SetAttribute("ActualObjectExists", XmlConvert.ToString(actualObjectExists));

            foreach (InfoLink infoLink in infoLinks)
                infoLink.ToXml(xmlDoc.DocumentElement);

            return xmlDoc;
        }

        /// <summary>
        /// Wraps one HistoryInfoLink record, loads the objects it refers to, and defines the order
        /// used when sorting them.
        /// </summary>
        private class InfoLink : IComparable
        {
            public InfoLink(DataObject infoLink)
            {
                Link = infoLink;
                Target = GetObjectWithDefaultObjectViewFromInfoLink(Link, "Target");
                Linked = GetObjectWithDefaultObjectViewFromInfoLink(Link, "Linked");
                Info = GetObjectWithDefaultObjectViewFromInfoLink(Link, "Info");
                InfoClassName = Link["InfoClass"].ToString();
            }

            /// <summary>
            /// Reads the prefix+"Class" and prefix+"ID" fields and returns null for an empty id, as
            /// with Info on records written here and Linked on the record for the archived copy
            /// itself. A "default" view query then loads what GetView needs.
            /// </summary>
            private static DataObject GetObjectWithDefaultObjectViewFromInfoLink(DataObject infoLink, string prefix)
            {
                string className = infoLink[prefix + "Class"].ToString();
                string id = infoLink[prefix + "ID"].ToString();
                if (string.IsNullOrEmpty(id))
                    return null;

                DataObject obj = infoLink.Storage.Session[className][new DataId(id)];
                obj.Storage.Query("<query-view name='default'/>", new DataId[] { new DataId(id) });

                return obj;
            }

            /// <summary>
            /// Unassigned objects add nothing; begin and end dates are written only for history
            /// copies (Target and Linked).
            /// </summary>
            private static void HistoryObjectToXml(XmlNode node, DataObject obj, string prefix, bool isHistory)
            {
                if (!DataObject.Assigned(obj))
                    return;

                XmlUtils.SetAttr(node, prefix + "Class", obj.Class.Name);
                XmlUtils.SetAttr(node, prefix + "ID", obj.Id.ToString());
                XmlUtils.SetChildText(node, prefix + "ObjectView", obj.GetView("default"));
                if (isHistory)
                {
                    XmlUtils.SetAttr(node, prefix + "BeginDate", XStrUtils.ToXStr(obj["HistoryBeginDate"].UntypedValue));
                    XmlUtils.SetAttr(node, prefix + "EndDate", XStrUtils.ToXStr(obj["HistoryEndDate"].UntypedValue));
                }
            }

            /// <summary>
            /// Appends the element to parent and returns null; callers here ignore the result.
            /// </summary>
            public XmlNode ToXml(XmlNode parent)
            {
                XmlNode node = XmlUtils.AppendElement(parent, "InfoLink");
                XmlUtils.SetAttr(node, "id", Link.Id.ToString());

                HistoryObjectToXml(node, Target, "Target", true);
                HistoryObjectToXml(node, Linked, "Linked", true);
                HistoryObjectToXml(node, Info, "Info", false);

                XmlUtils.SetAttr(node, "InfoClass", InfoClassName);
                return null;
            }

            public readonly DataObject Link, Target, Linked, Info;
            public readonly string InfoClassName;

            private static DateTime UntypedValueToDateTime(object value, DateTime defaultValue)
            {
                if (value == null)
                    return defaultValue;
                return (DateTime)value;
            }

            /// <summary>
            /// Unassigned objects sort after assigned ones, and equal Ids compare equal. Otherwise
            /// copies are ordered by end date, with a null end date treated as MaxValue so open
            /// copies come after closed ones, and then by begin date, with null treated as
            /// MinValue.
            /// </summary>
            private static int CompareHistoryObjects(DataObject obj1, DataObject obj2)
            {
                if (!DataObject.Assigned(obj1))
                    return DataObject.Assigned(obj2) ? 1 : 0;
                if (!DataObject.Assigned(obj2))
                    return -1;

                if (obj1.Id == obj2.Id)
                    return 0;

                int result = DateTime.Compare(
                    UntypedValueToDateTime(obj1["HistoryEndDate"].UntypedValue, DateTime.MaxValue),
                    UntypedValueToDateTime(obj2["HistoryEndDate"].UntypedValue, DateTime.MaxValue));
                if (result == 0)
                    result = DateTime.Compare(
                        UntypedValueToDateTime(obj1["HistoryBeginDate"].UntypedValue, DateTime.MinValue),
                        UntypedValueToDateTime(obj2["HistoryBeginDate"].UntypedValue, DateTime.MinValue));

                return result;
            }

            /// <summary>
            /// Orders by Target first and uses Linked only to break ties.
            /// </summary>
            public int CompareTo(object obj)
            {
                var infoLink = (InfoLink)obj;
                int result = CompareHistoryObjects(Target, infoLink.Target);
                if (result == 0)
                    result = CompareHistoryObjects(Linked, infoLink.Linked);

                return result;                
            }
        }
    }
}
