/*
 * HTTP handler that answers POST requests by building update-log query parameters from request
 * fields. It runs the query for the application named in the App field and writes the matching
 * records as JSON.
 */
using System;
using System.Collections.Generic;
using System.Web;
using Sydaza;
using Sydaza.ObnoDex.Runtime;
using Sydaza.ParserSupport;

namespace ObnoDex.MiddleTier {
    public class UpdateLogService : IHttpHandler {
        public void ProcessRequest(HttpContext context) {
            // Any other method raises an exception before a response type is set.
            if (context.Request.RequestType != "POST") {
                throw new Exception("Неверный метод запроса. Ожидается POST");
            }
            
            context.Response.ContentType = "application/json";
            // Empty dates stay null and so leave that side of the range open. Absent Need fields
            // convert to false, while text other than true or false makes Convert.ToBoolean throw.
            UpdateLogQueryParams queryParams = new UpdateLogQueryParams {
                StartDate = string.IsNullOrEmpty(context.Request["StartDate"]) ? (DateTime?)null : Convert.ToDateTime(context.Request["StartDate"]),
                EndDate = string.IsNullOrEmpty(context.Request["EndDate"]) ? (DateTime?)null : Convert.ToDateTime(context.Request["EndDate"]),
                User = context.Request["User"],
                Stack = context.Request["Stack"],
                ClassName = context.Request["ClassName"],
                PropertyName = context.Request["PropertyName"],
                ObjectId = context.Request["ObjectId"],
                NeedNew = Convert.ToBoolean(context.Request["NeedNew"]),
                NeedModified = Convert.ToBoolean(context.Request["NeedModified"]),
                NeedDeleted = Convert.ToBoolean(context.Request["NeedDeleted"])
            };
            var json = QueryData(context.Request["App"], queryParams);
            context.Response.Write(json);
        }

        private static string QueryData(string appName, UpdateLogQueryParams queryParams) {
            var storage = new UpdateLogRecordStorage(appName);
            IEnumerable<UpdateLogRecord> records = storage.Query(queryParams);
            return Json.Encode(records);
        }

        /// <summary>
        /// The handler keeps no fields, so one instance can serve many requests.
        /// </summary>
        public bool IsReusable {
            get { return true; }
        }
    }
}
