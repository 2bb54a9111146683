/*
 * Declares asynchronous KML operations that, like the GeoPackage worker, name a layer when reading
 * columns or converting to GeoJSON.
 */
using lorledex.api.Entities;
using lorledex.entities.Base;

namespace lorledex.inout.Interfaces
{
    public interface IKmlFileWorker
    {
        Task<GetFileInformationResult> GetFileLayers(string kmlFilePath);
        Task<GetFileInformationResult> GetFileColumns(string kmlFilePath, string layerName);
        Task<ProcessResult> ConvertToGeoJSON(string kmlFilePath, string outFile, string layerName);
        /// <summary>
        /// Takes a GeoJSON source path, and both field arrays are optional.
        /// </summary>
        Task<GDALTransformResult> SaveFile(string sourceGeoJsonFilePath, string destinationKMLFilePath, Field[] orderedFields = null,FieldTransformationOptions[] transformOptions = null);
    }
}
