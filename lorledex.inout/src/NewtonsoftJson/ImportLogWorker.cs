/*
 * Merges an import log into a copy of the imported GeoJSON file. The log, a JSON array of row
 * objects, is read first: each row's log columns are stored by row id in a temporary SQLite store,
 * and its result values are counted. The source features are then streamed through a
 * GeoJSONFeatureTransformer into a new temporary file. Each feature gets the log values stored for
 * its row id and is written once per matching log row.
 */
using lorledex.api.Entities;
using lorledex.inout.NewtonsoftJson.Entities;
using lorledex.helper;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;

namespace lorledex.inout.NewtonsoftJson
{
    public class ImportLogWorker
    {

        /// <summary>
        /// The log must be fully loaded into the store before the transformer starts, because each
        /// feature looks up its rows while it streams past. The store is disposed only after the
        /// transformer has finished writing.
        /// </summary>
        public static ImportAggregateResult merge(string originalJSONFile, string importLogFile)
        {
            // Create return object
            ImportAggregateResult importAggregateResult = new ImportAggregateResult(GenerateTempFeatureCollectionLogFile());

            // Columns from import log file
            string[] _CONST_IMPORTLOG_COLUMNS = new string[7] {
                "_match_id",
                "_lorledex_id",
                "_result",
                "_message",
                "_match_link_id",
                "_link_result",
                "_link_message"
            };

            // Column IDS for agregates
            string[] _CONST_IMPORTLOG_AGGREGATE_COLUMNS = new string[2]
            {
                "_result",
                "_link_result"
            };

            // Read log file into a temporary store for processing, then create the copy
            using (SqliteLogHelper rowEntryLog = new SqliteLogHelper(GenerateTempLogSQLiteFile(), _CONST_IMPORTLOG_COLUMNS))
            {
                // Aggregate log file, store in entry log
                importAggregateResult.AggregateDetails = processImportLogFile(importLogFile, rowEntryLog, _CONST_IMPORTLOG_COLUMNS, _CONST_IMPORTLOG_AGGREGATE_COLUMNS);

                // Write everything to the log
                using (GeoJSONFeatureTransformer geojsonTransformer = new GeoJSONFeatureTransformer(originalJSONFile, importAggregateResult.JsonFeatureCollectionImportLogFilePath))
                {
                    // A feature without "_row_id" converts to row 0.
                    while (geojsonTransformer.Next())
                    {
                        // Get the log file value for the current feature
                        int rowId = Convert.ToInt32(geojsonTransformer.CurrentFeature.GetProperty("_row_id"));

                        // If there are multiple matches, write these as new features (write before editing because it is easier)
                        List<Tuple<int, string[]>> logValuesForRow = rowEntryLog.get(rowId);

                        // When no log row matches, the feature is left as read, and the
                        // transformer's next call to Next writes it unchanged.
                        if (logValuesForRow.Count == 1)
                        {
                            applyLogToFeature(geojsonTransformer.CurrentFeature, _CONST_IMPORTLOG_COLUMNS, logValuesForRow[0].Item2);
                        }
                        // Multiple matches require new features
                        else if (logValuesForRow.Count > 1)
                        {
                            // Write the original feature, then continue editing the new features
                            applyLogToFeature(geojsonTransformer.CurrentFeature, _CONST_IMPORTLOG_COLUMNS, logValuesForRow[0].Item2);

                            // Each pass writes the feature with the previous row's values and then
                            // applies the next row's values. The last version is written by the
                            // following Next call, so with three log rows the feature appears
                            // three times in the output, once per row.
                            for (int i = 1; i < logValuesForRow.Count; i++)
                            {
                                // A copy of the current feature will be saved to the output file
                                geojsonTransformer.WriteCurrentFeatureAgain();

                                applyLogToFeature(geojsonTransformer.CurrentFeature, _CONST_IMPORTLOG_COLUMNS, logValuesForRow[i].Item2);
                            }
                        }
                    }
                }
            }

            return importAggregateResult;
        }

        /// <summary>
        /// A new GUID in the name keeps each merge's output separate. The temporary folder is
        /// created on first use.
        /// </summary>
        private static string GenerateTempFeatureCollectionLogFile()
        {
            string tempFolder = PathHelper.TemporaryFolder;

            if (!Directory.Exists(tempFolder))
            {
                Directory.CreateDirectory(tempFolder);
            }

            return Path.Combine(tempFolder, string.Format("import-log_feature-collection_{0}.json", Guid.NewGuid().ToString()));
        }

        private static string GenerateTempLogSQLiteFile()
        {
            string tempFolder = PathHelper.TemporaryFolder;

            if (!Directory.Exists(tempFolder))
            {
                Directory.CreateDirectory(tempFolder);
            }

            return Path.Combine(tempFolder, string.Format("import-log_{0}.sqlite", Guid.NewGuid().ToString()));
        }

        /// <summary>
        /// Each column is removed before it is added, so applying another row's values to the same
        /// feature replaces the ones applied before. logValues must have at least as many entries
        /// as logFields.
        /// </summary>
        private static void applyLogToFeature(GeoJSONFeature feature, string[] logFields, string[] logValues)
        {
            for (int i = 0; i < logFields.Length; i++)
            {
                feature.RemoveProperty(logFields[i]);
                feature.AddProperty(logFields[i], logValues[i]);
            }
        }

        /// <summary>
        /// Returns one aggregate entry per distinct value of each aggregate column. Every row that
        /// has that column is counted, including rows without a row id.
        /// </summary>
        private static List<ImportAggregateDetails> processImportLogFile(string file, SqliteLogHelper logHelper, string[] logColumns, string[] aggregateColumns)
        {
            Dictionary<string, Dictionary<string, int>> aggregates = new Dictionary<string, Dictionary<string, int>>();

            // init base lists
            for (int i = 0; i < aggregateColumns.Length; i++)
            {
                aggregates.Add(aggregateColumns[i], new Dictionary<string, int>());
            }

            using (FileStream fileStream = new FileStream(file, FileMode.Open, FileAccess.Read))
            using (StreamReader streamReader = new StreamReader(fileStream))
            using (JsonTextReader reader = new JsonTextReader(streamReader))
            {
                reader.MaxDepth = 10000;

                // For a log that is an array of row objects, two reads move onto the first row
                // object. An empty array leaves the reader on the array's end, so no rows are read
                // and nothing is counted.
                reader.Read();
                reader.Read();

                // An undefined token in that position is skipped, so the loop can start on the row
                // after it.
                if (reader.TokenType == JsonToken.Undefined)
                {
                    reader.Read();
                }

                while (reader.TokenType == JsonToken.StartObject)
                {
                    int rowId = -1;
                    var logResults = new string[logColumns.Length];

                    // Load log row, advance reader
                    JObject row = JObject.Load(reader);
                    // JObject.Load stops on the row's closing brace. This read moves to the next
                    // row's start, or to the array's end, which ends the loop.
                    reader.Read();

                    foreach (var item in row.Properties())
                    {
                        string itemName = item.Name;
                        var itemValue = item.Value;

                        if (itemName.Equals("_row_id"))
                        {
                            // Only _row_id sets the key. It is not one of the log columns, so its
                            // value is not stored with them.
                            rowId = Convert.ToInt32((itemValue as JValue).Value);
                        }

                        for (int i = 0; i < logColumns.Length; i++)
                        {
                            if (itemName.Equals(logColumns[i]))
                            {
                                // Each value goes into the slot of the column it matches by exact
                                // name, so values are stored in column order whatever order the
                                // row has.
                                logResults[i] = Convert.ToString((itemValue as JValue).Value);
                            }
                        }

                        for (int i = 0; i < aggregateColumns.Length; i++)
                        {
                            if (itemName.Equals(aggregateColumns[i]))
                            {
                                string curValue = Convert.ToString((itemValue as JValue).Value);
                                // Counts are keyed by the value as text: rows with _result "ok",
                                // "ok" and "error" give ok 2 and error 1. A null value converts to
                                // an empty string and is counted under it.
                                if (!aggregates[aggregateColumns[i]].ContainsKey(curValue))
                                {
                                    aggregates[aggregateColumns[i]].Add(curValue, 1);
                                }
                                else
                                {
                                    aggregates[aggregateColumns[i]][curValue] = aggregates[aggregateColumns[i]][curValue] + 1;
                                }
                            }
                        }
                    }

                    // A row without _row_id keeps -1 here and is counted but not stored.
                    if (rowId > -1)
                    {
                        // A log column absent from the row is still null here and is stored as an
                        // empty string. A null JSON value was already turned into an empty string
                        // by Convert.ToString.
                        for (int i = 0; i < logResults.Length; i++)
                        {
                            // just in case someone made the column non-nullable for some reason
                            if (logResults[i] == null)
                            {
                                logResults[i] = "";
                            }
                        }
                        logHelper.add(rowId, logResults);
                    }
                }
            }




            List<ImportAggregateDetails> results = new List<ImportAggregateDetails>();

            // Each column and value pair becomes one entry, with the column under its friendly
            // name and the number of rows that had that value.
            aggregates.Keys.ToList().ForEach(col =>
            {
                aggregates[col].Keys.ToList().ForEach(result =>
                {
                    results.Add(new ImportAggregateDetails()
                    {
                        ColumnName = GetFriendlyColumnName(col),
                        ResultType = result,
                        ResultCount = aggregates[col][result]
                    });
                });
            });

            return results;
        }

        private static string GetFriendlyColumnName(string columnName)
        {
            string friendlyColumnName = columnName;

            if (columnName.Equals("_link_result"))
            {
                friendlyColumnName = "Link result";
            }
            else if (columnName.Equals("_result"))
            {
                friendlyColumnName = "Result";
            }

            return friendlyColumnName;
        }



    }
}
