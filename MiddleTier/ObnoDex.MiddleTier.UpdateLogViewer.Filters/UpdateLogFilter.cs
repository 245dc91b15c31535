/*
 * Base for update log filters, applied in two stages. FilterRecord keeps a whole record only if
 * every filter accepts it. FilterClassUpdates passes a class's changes through each filter in
 * turn, each one seeing the previous result. Subclasses override one of the two hooks, whose
 * defaults pass everything through, and narrow the changes with Select.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace ObnoDex.MiddleTier.UpdateLogViewer.Filters
{
    /// <summary>
    /// Фильтр журнала изменений: отбирает записи целиком и сокращает изменения класса в записи;
    /// null означает, что запись или изменения класса отброшены.
    /// </summary>
    public abstract class UpdateLogFilter
    {
        protected virtual bool AcceptRecord(UpdateLogRecord record)
        {
            return true;
        }

        protected virtual UpdateLogClassUpdates FilterClass(UpdateLogClassUpdates classUpdates)
        {
            return classUpdates;
        }

        public static UpdateLogRecord FilterRecord(UpdateLogRecord record, IEnumerable<UpdateLogFilter> filters)
        {
            // All over an empty filter sequence is true, so with no filters every record is kept.
            return filters.All(filter => filter.AcceptRecord(record)) ? record : null;
        }

        public static UpdateLogClassUpdates FilterClassUpdates(UpdateLogClassUpdates classUpdates, IEnumerable<UpdateLogFilter> filters)
        {
            // The chain stops at the first null, so later filters never receive a null. With no
            // filters the input comes back unchanged.
            foreach (UpdateLogFilter filter in filters)
            {
                classUpdates = filter.FilterClass(classUpdates);
                if (classUpdates == null)
                    return null;
            }
            return classUpdates;
        }

        protected static bool ContainsText(string value, string text)
        {
            // A null value never matches. The search ignores case under the current culture, so
            // for example "adm" is found in "Admin".
            return value != null && value.IndexOf(text, StringComparison.CurrentCultureIgnoreCase) >= 0;
        }

        /// <summary>
        /// Изменения класса только с выбранными операциями и объектами; если задан propertyMatch,
        /// у объектов остаются только подходящие свойства, а объекты без них отбрасываются.
        /// </summary>
        protected static UpdateLogClassUpdates Select(UpdateLogClassUpdates classUpdates, bool needNew, bool needModified, bool needDeleted,
            Func<string, bool> objectMatch, Func<string, bool> propertyMatch)
        {
            // A null objectMatch keeps every object.
            Func<string, bool> matches = objectMatch ?? (id => true);
            var result = new UpdateLogClassUpdates
            {
                ClassName = classUpdates.ClassName,
                Caption = classUpdates.Caption,
                New = (needNew ? classUpdates.New : UpdateLogNewObject.EmptyArray).Where(o => matches(o.ObjectId))
                    .Select(o => new UpdateLogNewObject { ObjectId = o.ObjectId, Properties = SelectProperties(o.Properties, p => p.PropertyName, propertyMatch) })
                    .Where(o => propertyMatch == null || o.Properties != null).ToArray(),
                Modified = (needModified ? classUpdates.Modified : UpdateLogModifiedObject.EmptyArray).Where(o => matches(o.ObjectId))
                    .Select(o => new UpdateLogModifiedObject { ObjectId = o.ObjectId, Properties = SelectProperties(o.Properties, p => p.PropertyName, propertyMatch) })
                    .Where(o => propertyMatch == null || o.Properties != null).ToArray(),
                Deleted = (needDeleted ? classUpdates.Deleted : UpdateLogDeletedObject.EmptyArray).Where(o => matches(o.ObjectId))
                    .Select(o => new UpdateLogDeletedObject { ObjectId = o.ObjectId, Properties = SelectProperties(o.Properties, p => p.PropertyName, propertyMatch) })
                    .Where(o => propertyMatch == null || o.Properties != null).ToArray()
            };
            // Example: with a propertyMatch for "Name", an object whose only property is "Code"
            // gets null properties and is dropped. If no object remains in any group, the class
            // itself becomes null, which ends the chain in FilterClassUpdates.
            return result.New.Length + result.Modified.Length + result.Deleted.Length == 0 ? null : result;
        }

        /// <summary>Свойства, подходящие под propertyMatch (все, если он не задан); null, если подходящих нет.</summary>
        private static T[] SelectProperties<T>(T[] properties, Func<T, string> name, Func<string, bool> propertyMatch)
        {
            // With no propertyMatch the array comes back as it is, null included, so objects with
            // null properties still survive in Select.
            if (propertyMatch == null)
                return properties;
            // Null properties count as an empty array here, so they produce null.
            T[] result = (properties ?? new T[0]).Where(p => propertyMatch(name(p))).ToArray();
            return result.Length == 0 ? null : result;
        }
    }
}
