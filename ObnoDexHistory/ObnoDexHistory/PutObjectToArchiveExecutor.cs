/*
 * Keeps the archive copies of actual objects and their child trees up to date. Each actual object
 * has one current archive copy, held in the cache of FHistorySession; it is found there first,
 * then loaded from the database by an end-date-is-null query in portions, and created only if
 * still missing. Put refreshes the current copies of an object and all its descendants, then
 * resolves link fields whose targets had no cached copy, since those were queued instead of
 * filled. After that, Put copies the current copy into a new record, stamps the old one's end date
 * and the new one's begin date, and updates the cache.
 */
using System.Collections.Generic;
using Sydaza.ObnoDex.Runtime;

namespace ObnoDexHistory
{
    public class PutObjectToArchiveExecutor
    {
        /// <summary>
        /// Shared cache of current archive copies keyed by actual object; every lookup and
        /// insertion below goes through it.
        /// </summary>
        private readonly HistorySession2 FHistorySession;

        /// <summary>
        /// A deferred assignment: once the referenced object has a current copy, that copy is
        /// written into Property of ArcCopy.
        /// </summary>
        private class EnsureRefCopyQueueEntry
        {
            public readonly DataObject ArcCopy;
            public readonly MetadataProperty Property;

            public EnsureRefCopyQueueEntry(DataObject arcCopy, MetadataProperty property)
            {
                ArcCopy = arcCopy;
                Property = property;
            }
        }

        /// <summary>
        /// Queue grouped by the class of the referenced actual object, then by that object, so
        /// RunPendingTasks can pass EnsureCurrentArcCopies one single-class array per group.
        /// </summary>
        private Dictionary<MetadataClass, Dictionary<DataObject, List<EnsureRefCopyQueueEntry>>>
            FEnsureRefArcCopyQueue =
                new Dictionary<MetadataClass, Dictionary<DataObject, List<EnsureRefCopyQueueEntry>>>();

        public PutObjectToArchiveExecutor(HistorySession2 historySession)
        {
            FHistorySession = historySession;
        }

        /// <summary>
        /// Example: two archive copies both linking to object X of class C give one key C, one
        /// inner key X, and a list of two entries.
        /// </summary>
        private void EnqueueEnsureRefCopy(DataObject arcCopy, MetadataProperty property, DataObject refObject)
        {
            Dictionary<DataObject, List<EnsureRefCopyQueueEntry>> dictionary;
            if (!FEnsureRefArcCopyQueue.TryGetValue(refObject.Class, out dictionary))
            {
                dictionary = new Dictionary<DataObject, List<EnsureRefCopyQueueEntry>>();
                FEnsureRefArcCopyQueue.Add(refObject.Class, dictionary);
            }
            List<EnsureRefCopyQueueEntry> list;
            if (!dictionary.TryGetValue(refObject, out list))
            {
                list = new List<EnsureRefCopyQueueEntry>();
                dictionary.Add(refObject, list);
            }
            list.Add(new EnsureRefCopyQueueEntry(arcCopy, property));
        }

        /// <summary>
        /// Fills in currentArcCopy.refAttr with the ensured current arcCopy
        /// for refObject (which is the actual object referenced by link property).
        /// </summary>
        private void RunPendingTasks()
        {
            // Loops until empty because creating copies here updates their links, which can
            // enqueue further requests.
            while (FEnsureRefArcCopyQueue.Count > 0)
            {
                var classGroups = FEnsureRefArcCopyQueue;
                // The queue is swapped out before processing so entries added during the loop go
                // to the fresh dictionary rather than changing the one being enumerated, which
                // would throw.
                FEnsureRefArcCopyQueue =
                    new Dictionary<MetadataClass, Dictionary<DataObject, List<EnsureRefCopyQueueEntry>>>();

                foreach (var objGroup in classGroups.Values)
                {
                    var actualObjects = new List<DataObject>(objGroup.Keys);
                    // This will populate the cache with current arc copies, loaded from DB or newly created.
                    EnsureCurrentArcCopies(actualObjects.ToArray());

                    // After the batch call every key has a cached copy, so the per-request call
                    // below only reads the cache.
                    foreach (var requestGroup in objGroup)
                    {
                        foreach (var request in requestGroup.Value)
                        {
                            // Here EnsureCurrentArcCopies() returns from cache or generates a new one.
                            request.ArcCopy[request.Property.Name].UntypedValue
                                = EnsureCurrentArcCopies(requestGroup.Key)[0];
                        }
                    }
                }
            }
        }

        /// <summary>
        /// The order is needed: links must be resolved by RunPendingTasks before the current copy
        /// is duplicated, or the new record would copy empty link fields.
        /// </summary>
        public DataObject Put(DataObject actualObject, System.DateTime date)
        {
            DataObject arcCopy = GetCurrentArcCopyWithUpdatedDataValuesAndLinks(actualObject);
            RunPendingTasks();

            // The new record is added to the same storage as the current copy it is built from.
            DataObject result = arcCopy.Storage.AddNew();
            HistoryUtils.CopyCurrentArcCopyToNewArcCopy(arcCopy, result, null);

            // The old copy and its children get the end date, while the new copy and its children
            // get the begin date and replace the old copies in the cache, making the new copy
            // current.
            HistoryUtils.VisitObjectWithChildren<System.DateTime>(arcCopy, HistoryUtils.StampEndDate, date);
            HistoryUtils.VisitObjectWithChildren<System.DateTime>(result, HistoryUtils.StampBeginDate, date);
            HistoryUtils.VisitObjectWithChildren<object>(result, FHistorySession.UpdateCurrentArcCopyInCache, null);
            HistoryUtils.CreateArcCopyInfo(arcCopy);
            
            // Returns the new record, not the copy that was just closed.
            return result;
        }

        /// <summary>
        /// Works recursively: ensures and refreshes this object's copy, ensures copies for each
        /// child reference as one batch (one class per reference), then descends into each child.
        /// </summary>
        public DataObject GetCurrentArcCopyWithUpdatedDataValuesAndLinks(DataObject actualObject)
        {
            DataObject currentArcCopy = FHistorySession.FindCurrentArcCopyInCache(actualObject);
            if (currentArcCopy == null)
            {
                currentArcCopy = EnsureCurrentArcCopies(actualObject)[0];
            }

            UpdateCurrentArcCopyDataValuesAndLinks(currentArcCopy);

            var childRefs = actualObject.Class.Childs;
            for (int i = 0; i < childRefs.Count; i++)
            {
                // Ensure current arc copies for all children of this actual object
                EnsureCurrentArcCopies(HistoryUtils.GetChildrenArray(actualObject, childRefs[i]));
            }

            for (int i = 0; i < childRefs.Count; i++)
            {
                DataObject[] children = HistoryUtils.GetChildrenArray(actualObject, childRefs[i]);
                for (int j = 0; j < children.Length; j++)
                {
                    // Descend into this child to update its children
                    GetCurrentArcCopyWithUpdatedDataValuesAndLinks(children[j]);
                }
            }

            // The result is read back from the cache after the whole subtree has been handled.
            return FHistorySession.FindCurrentArcCopyInCache(actualObject);
        }

        /// <summary>
        /// All objects must share one class and storage, because both are taken from the first
        /// element; the result is aligned by index with the input.
        /// </summary>
        private DataObject[] EnsureCurrentArcCopies(params DataObject[] actualObjects)
        {
            DataObject[] result = new DataObject[actualObjects.Length];
            if (actualObjects.Length == 0)
            {
                return result; // Optimization.
            }
            MetadataClass cls = actualObjects[0].Class;
            DataStorage arcCopyStorage = actualObjects[0].Storage.Session[HistoryUtils.GetHistoryClass(cls)];

            // Three stages, each only if needed. Example: 5 objects, 2 in cache, 2 found in the
            // database gives 4, so 1 copy is created.
            int notMissingCount = FindMissingCurrentArcCopiesInCache(actualObjects, result);

            if (notMissingCount < actualObjects.Length)
            {
                notMissingCount += LoadMissingCurrentArcCopiesFromDb(actualObjects, result, arcCopyStorage);

                if (notMissingCount < actualObjects.Length)
                {
                    CreateMissingCurrentArcCopies(actualObjects, result);
                }
            }
            return result;
        }

        /// <summary>
        /// If the copy's actual object cannot be found, the copy is left unchanged.
        /// </summary>
        private void UpdateCurrentArcCopyDataValuesAndLinks(DataObject currentArcCopy)
        {
            DataObject actual = HistoryUtils.FindActualObject(currentArcCopy);
            if (!DataObject.Assigned(actual))
            {
                return;
            }
            HistoryUtils.UpdateCurrentArcCopyDataValues(actual, currentArcCopy);
            UpdateCurrentArcCopyLinks(actual, currentArcCopy);
        }

        private void UpdateCurrentArcCopyLinks(DataObject actual, DataObject arcCopy)
        {
            var props = actual.Class.Properties;
            for (int i = 0; i < props.Count; i++)
            {
                MetadataProperty prop = props[i];
                // Selector links are skipped. Unassigned or error references clear the field, a
                // cached target is assigned at once, and any other target is queued for
                // RunPendingTasks.
                if (prop.IsLink && !prop.IsSelector)
                {
                    DataObject refActual = ((LinkProperty) actual[prop.Name]).Value;
                    if (DataObject.Assigned(refActual) && !refActual.IsError)
                    {
                        DataObject refArcCopy = FHistorySession.FindCurrentArcCopyInCache(refActual);
                        if (refArcCopy != null)
                        {
                            arcCopy[prop.Name].UntypedValue = refArcCopy;
                        }
                        else
                        {
                            EnqueueEnsureRefCopy(arcCopy, prop, refActual);
                        }
                    }
                    else
                    {
                        arcCopy[prop.Name].Clear();
                    }
                }
            }
        }

        /// <summary>
        /// Fills the array in place; null entries mark objects still missing.
        /// </summary>
        private int FindMissingCurrentArcCopiesInCache(DataObject[] actualObjects, DataObject[] currentArcCopies)
        {
            int notMissingCount = 0;
            for (int i = 0; i < actualObjects.Length; i++)
            {
                DataObject actual = actualObjects[i];
                currentArcCopies[i] = FHistorySession.FindCurrentArcCopyInCache(actual);
                if (currentArcCopies[i] != null)
                {
                    notMissingCount++;
                }
            }
            return notMissingCount;
        }

        /// <summary>
        /// Ids are sent in portions, flushed when more than 500 are pending or at the last element.
        /// Example: 1200 missing gives portions of 501, 501 and 198. A duplicate actual object
        /// within a portion makes Dictionary.Add throw.
        /// </summary>
        private int LoadMissingCurrentArcCopiesFromDb(DataObject[] actualObjects, DataObject[] currentArcCopies, DataStorage arcCopyStorage)
        {
            int loadedCount = 0;
            Dictionary<DataId, int> missingIndexesByActualId = new Dictionary<DataId, int>();
            for (int i = 0; i < actualObjects.Length; i++)
            {
                if (currentArcCopies[i] == null)
                {
                    missingIndexesByActualId.Add(actualObjects[i].Id, i);
                }
                bool last = i == actualObjects.Length - 1;
                bool maxReached = missingIndexesByActualId.Count > 500;
                if ((last || maxReached) && missingIndexesByActualId.Count > 0)
                {
                    loadedCount += LoadMissingCurrentArcCopiesPortionFromDb(currentArcCopies, arcCopyStorage, missingIndexesByActualId);
                    missingIndexesByActualId.Clear();
                }
            }
            return loadedCount;
        }

        private int LoadMissingCurrentArcCopiesPortionFromDb(
            DataObject[] currentArcCopies,
            DataStorage arcCopyStorage,
            Dictionary<DataId, int> missingIndexesByActualId
        ) 
        {
            int loadedCount = 0;
            // Selects the rows whose actual object is in the portion and whose end date is null,
            // which is what marks a copy as current.
            string condition
                = "HistoryActualObjectProperty"
                + " IN (" + HistoryUtils.MakeInSection(missingIndexesByActualId.Keys) + ")"
                + " AND " + "HistoryEndDateProperty" + " IS NULL";
            System.Collections.IEnumerator enumerator = arcCopyStorage.Query("<query-all-properties/>", condition).GetEnumerator();
            try
            {
                while (enumerator.MoveNext())
                {
                    DataObject currentArcCopy = (DataObject)enumerator.Current;
                    DataObject actual = HistoryUtils.FindActualObject(currentArcCopy);
                    // Rows whose actual object cannot be resolved are skipped and not counted.
                    if (!DataObject.Assigned(actual))
                    {
                        continue;
                    }

                    int index = missingIndexesByActualId[actual.Id];
                    // A second current copy for the same object is treated as an error, and
                    // processing stops with an exception.
                    if (currentArcCopies[index] != null)
                    {
                        throw new System.Exception(string.Format("У объекта {0}[{1}] больше одной текущей архивной копии.", actual.Class.Name, actual.Id));
                    }
                    currentArcCopies[index] = currentArcCopy;
                    // Cached so later lookups for this object do not query the database again.
                    FHistorySession.AddCurrentArcCopyToCache(actual, currentArcCopy);
                    loadedCount++;
                }
            }
            finally
            {
                // Disposes the enumerator the way foreach would, even when the loop throws.
                System.IDisposable disposable = enumerator as System.IDisposable;
                if (disposable != null) disposable.Dispose();
            }

            return loadedCount;
        }

        private void CreateMissingCurrentArcCopies(DataObject[] actualObjects, DataObject[] currentArcCopies)
        {
            for (int i = 0; i < actualObjects.Length; i++)
            {
                if (currentArcCopies[i] != null)
                {
                    continue;
                }

                // Checked again because recursive calls made for earlier entries may already have
                // cached a copy for this object.
                DataObject result = FHistorySession.FindCurrentArcCopyInCache(actualObjects[i]);
                if (result == null)
                {
                    DataObject actual = actualObjects[i];
                    result = actual.Storage.Session[HistoryUtils.GetHistoryClass(actual.Class)].AddNew();
                    HistoryUtils.SetActualObject(result, actual);
                    // Both dates are cleared; a null end date is what the database query uses to
                    // find current copies.
                    result["HistoryBeginDate"].Clear();
                    result["HistoryEndDate"].Clear();

                    // Cached before its links are updated, so a link back to this object resolves
                    // from the cache instead of being queued.
                    FHistorySession.AddCurrentArcCopyToCache(actual, result);
                    UpdateCurrentArcCopyDataValuesAndLinks(result);

                    // A newly created copy also gets current copies for its whole child tree.
                    foreach (MetadataChildRef child in actual.Class.Childs)
                    {
                        EnsureCurrentArcCopies(HistoryUtils.GetChildrenArray(actual, child));
                    }
                }
                currentArcCopies[i] = result;
            }
        }
    }
}
