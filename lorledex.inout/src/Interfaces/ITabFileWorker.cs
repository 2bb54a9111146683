/*
 * Declares asynchronous TAB file operations shaped like the shapefile worker, without the allowed
 * geometry types list.
 */
using lorledex.api.Entities;
using lorledex.entities.Base;

namespace lorledex.inout.Interfaces
{
    public interface ITabFileWorker
    {
        Task<GetFileInformationResult> GetFileColumns(string filePath);
        Task<ProcessResult> ConvertToGeoJSON(string filePath, string outFile);
        /// <summary>
        /// Both field arrays default to null.
        /// </summary>
        Task<GDALTransformResult> SaveFile(string sourceGeoJsonFilePath, string destinationTabFilePath, Field[] orderedFields = null, FieldTransformationOptions[] transformOptions = null);
    }
}
