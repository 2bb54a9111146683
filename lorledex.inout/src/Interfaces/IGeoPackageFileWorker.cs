/*
 * Declares asynchronous GeoPackage operations: listing layers, reading one layer's columns,
 * converting one layer to a GeoJSON file, and saving from a GeoJSON source.
 */
using lorledex.api.Entities;
using lorledex.entities.Base;

namespace lorledex.inout.Interfaces
{
    public interface IGeoPackageFileWorker
    {
        Task<GetFileInformationResult> GetFileLayers(string geoPackageFilePath);
        Task<GetFileInformationResult> GetFileColumns(string geoPackageFilePath, string layerName);
        Task<ProcessResult> ConvertToGeoJSON(string geoPackageFilePath, string outFile, string layerName);
        /// <summary>
        /// The source is a GeoJSON path, and both field arrays default to null.
        /// </summary>
        Task<GDALTransformResult> SaveFile(string sourceGeoJsonFilePath, string destinationGeoPackageFilePath, Field[] orderedFields = null, FieldTransformationOptions[] transformOptions = null);
    }
}
