/*
 * Declares asynchronous operations on a GeoJSON file: reading its columns, converting it to an
 * output file, and saving it.
 */
using lorledex.api.Entities;
using lorledex.entities.Base;

namespace lorledex.inout.Interfaces
{
    public interface IGeoJsonFileWorker
    {
        Task<GetFileInformationResult> GetFileColumns(string geoJSONFilePath);
        Task<ProcessResult> ConvertToGeoJSON(string geoJSONFilePath, string outFile);
        /// <summary>
        /// Ordered fields and transform options both default to null, so callers may pass only the
        /// two paths.
        /// </summary>
        Task<GDALTransformResult> SaveFile(string sourceGeoJsonFilePath, string destinationGeoJSONFilePath, Field[] orderedFields = null, FieldTransformationOptions[] transformOptions = null);
    }
}
