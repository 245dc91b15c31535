/*
 * Turns query parameters into a list of log filters and runs the update-log reader over one
 * application's logs with them. Missing dates widen to the full DateTime range. Each row in range
 * passes record-level filters, then class-level ones. It is kept only if at least one class group
 * survives, and its Classes array is cut down to the survivors.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Web;
using Sydaza;
using Sydaza.ObnoDex.Runtime;
using Sydaza.ParserSupport;
using ObnoDex.MiddleTier.UpdateLogViewer;
using ObnoDex.MiddleTier.UpdateLogViewer.Filters;

namespace ObnoDex.MiddleTier {
    public class UpdateLogQueryParams {
        public DateTime? StartDate;
        public DateTime? EndDate;

        public string Ip;
        public string User;
        public string Stack;
        public string ClassName;
        public string ObjectId;
        public string PropertyName;

        public bool NeedNew;
        public bool NeedModified;
        public bool NeedDeleted;

        /// <summary>
        /// A filter is added only for each non-empty text field, while the operation filter is
        /// always added, so the three Need flags apply to every query. The result is an array, so
        /// it can be enumerated again for each record.
        /// </summary>
        public IEnumerable<UpdateLogFilter> CreateFilters() {
            var filters = new List<UpdateLogFilter>();

            if (!string.IsNullOrEmpty(Ip))
                filters.Add(new UpdateLogIpFilter(Ip));
            if (!string.IsNullOrEmpty(User))
                filters.Add(new UpdateLogUserFilter(User));
            if (!string.IsNullOrEmpty(Stack))
                filters.Add(new UpdateLogStackFilter(Stack));
            if (!string.IsNullOrEmpty(ClassName))
                filters.Add(new UpdateLogClassNameFilter(ClassName));
            filters.Add(new UpdateLogOperationFilter(NeedNew, NeedModified, NeedDeleted));
            if (!string.IsNullOrEmpty(ObjectId))
                filters.Add(new UpdateLogObjectIdFilter(ObjectId));
            if (!string.IsNullOrEmpty(PropertyName))
                filters.Add(new UpdateLogPropertyNameFilter(PropertyName));

            return filters.ToArray();
        }
    }

    public class UpdateLogRecordStorage {
        public readonly DataApplication App;

        public UpdateLogRecordStorage(string appName) {
            App = new DataApplication(appName, null);
        }

        public IEnumerable<UpdateLogRecord> Query(UpdateLogQueryParams queryParams) {
            DateTime startDate = queryParams.StartDate ?? DateTime.MinValue;
            // DateTime.MaxValue has a nonzero time of day, so an open end makes the reader compare
            // full row times instead of dates.
            DateTime endDate = queryParams.EndDate ?? DateTime.MaxValue;
            IEnumerable<UpdateLogFilter> filters = queryParams.CreateFilters();

            var reader = new UpdateLogReader();
            return reader.GetLogRecords(App, startDate, endDate, record => FilterRecord(record, filters));
        }

        /// <summary>
        /// Changes the passed record in place. The class list is rebuilt from the class groups the
        /// filters return, possibly altered, and a record left with no groups is dropped by
        /// returning null.
        /// </summary>
        private static UpdateLogRecord FilterRecord(UpdateLogRecord record, IEnumerable<UpdateLogFilter> filters) {
            record = UpdateLogFilter.FilterRecord(record, filters);
            if (record == null) {
                return null;
            }

            var updatedClasses = new List<UpdateLogClassUpdates>();
            foreach (UpdateLogClassUpdates cls in record.Classes) {
                UpdateLogClassUpdates updatedClass = UpdateLogFilter.FilterClassUpdates(cls, filters);
                if (updatedClass != null) {
                    updatedClasses.Add(updatedClass);
                }
            }
            if (updatedClasses.Count == 0) {
                return null;
            }
            record.Classes = updatedClasses.ToArray();
            return record;
        }
    }
}
