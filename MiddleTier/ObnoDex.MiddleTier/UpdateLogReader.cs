/*
 * Reads dated update-log CSV rows from the application's Log folder and turns rows within a date
 * range into UpdateLogRecord objects. It reads both loose .csv files and .csv entries inside every
 * .zip there. GetLogRecords drives two collectors that share one output list. Each collector picks
 * files by the date in their name, then hands a text reader to a common row parser. The parser
 * decodes each row's JSON payload into stack and class-update data, then passes the record through
 * an optional caller filter that can replace or drop it.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Text;
using Ionic.Zip;
using Ionic.Zlib;
using Sydaza;
using Sydaza.ObnoDex.Runtime;
using Sydaza.ParserSupport;

namespace ObnoDex.MiddleTier {
    public class UpdateLogReader {
        /// <summary>
        /// Only its length matters: file names must be exactly 14 characters, with the year, month
        /// and day digits at the same positions as in this text.
        /// </summary>
        const string UpdateLogCsvFileNameTemplate = "yyyy-mm-dd.csv";

        /// <summary>
        /// Returns an empty list when the Log folder does not exist. Otherwise records from loose
        /// CSV files come first, followed by records from zip archives, each in directory listing
        /// order.
        /// </summary>
        public IEnumerable<UpdateLogRecord> GetLogRecords(DataApplication app, DateTime startDate, DateTime endDate, LogRecordFilter filter) {
            string logFolder = Path.Combine(app.Settings.RootFolder, "Log");
            var records = new List<UpdateLogRecord>();
            if (Directory.Exists(logFolder)) {
                CollectRecordsFromCsvFiles(records, logFolder, startDate, endDate, app, filter);
                CollectRecordsFromZipFiles(records, logFolder, startDate, endDate, app, filter);
            }
            return records;
        }

        private static void CollectRecordsFromCsvFiles(ICollection<UpdateLogRecord> records, string logFolder, DateTime startDate, DateTime endDate, DataApplication app, LogRecordFilter filter) {
            string[] logFiles = Directory.GetFiles(logFolder, "*.csv");
            foreach (string filePath in logFiles) {
                if (!IsUpdateLogCsvFileName(filePath, startDate, endDate)) {
                    continue;
                }

                using (StreamReader stream = File.OpenText(filePath)) {
                    CollectRecordsFromCsvStream(records, stream, startDate, endDate, app, filter);
                }
            }
        }

        private static void CollectRecordsFromZipFiles(ICollection<UpdateLogRecord> records, string logFolder, DateTime startDate, DateTime endDate, DataApplication app, LogRecordFilter filter) {
            string[] zipFiles = Directory.GetFiles(logFolder, "*.zip");
            // Every zip is opened whatever its name; its entries are then selected one by one by
            // their own names.
            foreach (string zipFile in zipFiles) {
                using (ZipFile file = ZipFile.Read(zipFile)) {
                    foreach (ZipEntry zipEntry in file) {
                        // Entry names may carry folder parts, which the name check strips before
                        // matching.
                        if (!IsUpdateLogCsvFileName(zipEntry.FileName, startDate, endDate)) {
                            continue;
                        }

                        using (var entryStream = zipEntry.OpenReader()) {
                            using (var stream = new StreamReader(entryStream)) {
                                CollectRecordsFromCsvStream(records, stream, startDate, endDate, app, filter);
                            }
                        }
                    }
                }
            }
        }

        private static void CollectRecordsFromCsvStream(ICollection<UpdateLogRecord> records, TextReader stream, DateTime startDate, DateTime endDate, DataApplication app, LogRecordFilter filter) {
            var reader = new CsvReader(stream) { QuotationMark = '"', ValueSeparator = ',' };
            while (reader.Read()) {
                // A blank row ends reading of this whole stream, so any rows after it are skipped.
                if (IsEmptyRecord(reader)) {
                    return;
                }

                DateTime date = Convert.ToDateTime(reader[0]);

                // When both bounds fall on midnight, row times are cut to their date so the end
                // day counts in full. With the end at midnight, a row at 14:30 that day becomes
                // midnight, equals the end and is kept. If either bound has a time of day, the
                // full row time is compared.
                bool needTime = startDate.TimeOfDay != TimeSpan.FromSeconds(0) || endDate.TimeOfDay != TimeSpan.FromSeconds(0);
                if (!needTime) {
                    date = date.Date;
                }

                if (date < startDate || date > endDate) {
                    continue;
                }

                // A null filter keeps every in-range record; a filter that returns null drops the
                // record.
                UpdateLogRecord record = CreateLogRecord(reader, app);
                if (filter != null) {
                    record = filter(record);
                }

                if (record != null) {
                    records.Add(record);
                }
            }
        }

        private static bool IsEmptyRecord(CsvReader record) {
            return record.Count == 0 || (record.Count == 1 && (record[0] == null || record[0].Trim().Length == 0));
        }

        /// <summary>
        /// Column 0 holds the time, column 1 the user and column 2 a JSON object whose Stack array
        /// and Updates dictionary fill the remaining fields.
        /// </summary>
        private static UpdateLogRecord CreateLogRecord(CsvReader reader, DataApplication app) {
            string json = reader[2];
            var updateLog = (IDictionary)Json.Decode(json);
            return new UpdateLogRecord {
                Time = Convert.ToDateTime(reader[0]),
                User = reader[1],
                Stack = ConvertToStringArray((object[])updateLog["Stack"]),
                Classes = UpdateLogJsonToModelConverter.Convert((IDictionary)updateLog["Updates"], app)
            };
        }

        /// <summary>
        /// Concatenating with an empty string turns null items into "" and other items into their
        /// ToString text.
        /// </summary>
        private static string[] ConvertToStringArray(object[] objects) {
            string[] result = new string[objects.Length];
            for (int i = 0; i < objects.Length; i++) {
                result[i] = objects[i] + "";
            }
            return result;
        }

        /// <summary>
        /// The file's date is taken as midnight and compared with the start's date and with the end
        /// as given. A file dated on the end day therefore passes whatever the end time. Separator
        /// characters are not checked.
        /// </summary>
        private static bool IsUpdateLogCsvFileName(string fileName, DateTime startDate, DateTime endDate) {
            fileName = Path.GetFileName(fileName);
            if (fileName.Length != UpdateLogCsvFileNameTemplate.Length) {
                return false;
            }

            int year, month, day;
            if (!int.TryParse(fileName.Substring(0, 4), out year) || !int.TryParse(fileName.Substring(5, 2), out month) || !int.TryParse(fileName.Substring(8, 2), out day)) {
                return false;
            }

            var fileDate = new DateTime(year, month, day);
            return fileDate >= startDate.Date && fileDate <= endDate;
        }

        private static string PrepareJsonString(string json) {
            if (json.StartsWith("\"")) {
                json = json.Substring(1, json.Length - 2);
            }
            if (json.EndsWith("\"")) {
                json = json.Substring(0, json.Length - 1);
            }
            json = json.Replace("\"\"", "\"");
            return json;
        }

        /// <summary>
        /// Returns the record to keep, possibly a different one, or null to discard it.
        /// </summary>
        public delegate UpdateLogRecord LogRecordFilter(UpdateLogRecord record);
    }
}
