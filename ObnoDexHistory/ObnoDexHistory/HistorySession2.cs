/*
 * Keeps the same current-copy cache keyed by Id and class name, exposed internally so
 * PutObjectToArchiveExecutor can read and fill it. Each archive call creates a new executor that
 * shares this session's cache.
 */
using System;
using System.Collections.Generic;
using Sydaza.ObnoDex.Runtime;
using Sydaza.Utils;

namespace ObnoDexHistory
{
    public class HistorySession2
    {
        private static string GetCacheKey(DataObject actualObject)
        {
            return string.Concat(actualObject.Id, actualObject.Class.Name);
        }

        /// <summary>
        /// Dictionary.Add throws if the actual object already has an entry.
        /// </summary>
        internal void AddCurrentArcCopyToCache(DataObject actualObject, DataObject currentArcCopy)
        {
            FCurrentArcCopyCache.Add(GetCacheKey(actualObject), currentArcCopy);
        }

        internal DataObject FindCurrentArcCopyInCache(DataObject actualObject)
        {
            DataObject result;
            return FCurrentArcCopyCache.TryGetValue(GetCacheKey(actualObject), out result) ? result : null;
        }

        /// <summary>
        /// Overwrites any existing entry and ignores copies whose actual object cannot be found.
        /// </summary>
        internal void UpdateCurrentArcCopyInCache(DataObject currentArcCopy, object param)
        {
            DataObject actualObject = HistoryUtils.FindActualObject(currentArcCopy);

            if (DataObject.Assigned(actualObject))
            {
                FCurrentArcCopyCache[GetCacheKey(actualObject)] = currentArcCopy;
            }
        }

        public DataObject PutObjectToArchive(DataObject actualObject, DateTime date)
        {
            PutObjectToArchiveExecutor executor = new PutObjectToArchiveExecutor(this);
            return executor.Put(actualObject, date);
        }

        private readonly Dictionary<string, DataObject> FCurrentArcCopyCache = new Dictionary<string, DataObject>();

    }
}
