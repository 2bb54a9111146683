/*
 * Declares the CSV worker contract. It reads columns and converts to GeoJSON using named longitude
 * and latitude fields, and saves GeoJSON back to CSV.
 */
using lorledex.api.Entities;
using lorledex.entities.Base;
using lorledex.entities.Interfaces;

namespace lorledex.inout.Interfaces;

public interface ICsvFileWorker
{
    Task<GetFileInformationResult> GetFileColumns(string csvFilePath, string longitudeFieldName, string latitudeFieldName);
    Task<ProcessResult> ConvertToGeoJSON(string csvFilePath, string outFile, string longitudeFieldName, string latitudeFieldName);
        
    Task<ProcessResult> ConvertToGeoJSON(string csvFilePath, string outFile, bool isMerge, string longitudeFieldName, string latitudeFieldName);
    /// <summary>
    /// The null defaults let callers skip column ordering and transforms.
    /// </summary>
    Task<GDALTransformResult> SaveFile(string sourceGeoJsonFilePath, string destinationCSVFilePath, lorledex.api.Entities.Field[] orderedFields = null, FieldTransformationOptions[] transformOptions = null);
}
