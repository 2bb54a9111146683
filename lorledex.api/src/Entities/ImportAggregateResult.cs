/*
 * Collects per-column result counts from an import, grouped under the path of the JSON feature
 * collection import log they belong to.
 */
using lorledex.entities;
using System.Collections.Generic;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace lorledex.api.Entities
{
    public class ImportAggregateResult
    {
        public List<ImportAggregateDetails> AggregateDetails { get; set; }
        /// <summary>
        /// Set only through the constructor, which also starts AggregateDetails as an empty list so
        /// callers can add details without a null check.
        /// </summary>
        public string JsonFeatureCollectionImportLogFilePath { get; private set; }

        public ImportAggregateResult(string jsonFeatureCollectionImportLogFilePath)
        {
            JsonFeatureCollectionImportLogFilePath = jsonFeatureCollectionImportLogFilePath;
            AggregateDetails = new List<ImportAggregateDetails>();
        }
    }

    public class ImportAggregateDetails
    {
        public string ColumnName { get; set; }
        public string ResultType { get; set; }
        public int ResultCount { get; set; }
    }
}
