/*
 * Declares asynchronous shapefile operations: reading columns, converting to a GeoJSON file, and
 * saving from a GeoJSON source.
 */
using lorledex.api.Entities;
using lorledex.entities.Base;

namespace lorledex.inout.Interfaces
{
    public interface IShapeFileWorker
    {
        Task<GetFileInformationResult> GetFileColumns(string filePath);
        Task<ProcessResult> ConvertToGeoJSON(string filePath, string outFile);
        /// <summary>
        /// Of these savers, only this one also accepts an optional list of allowed geometry type
        /// strings.
        /// </summary>
        Task<GDALTransformResult> SaveFile(string sourceGeoJsonFilePath, string destinationShapeFilePath, List<string> allowedGeometryTypes = null, Field[] orderedFields = null, FieldTransformationOptions[] transformOptions = null);
    }
}
