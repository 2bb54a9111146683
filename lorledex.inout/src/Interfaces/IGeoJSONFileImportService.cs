/*
 * Declares the GeoJSON operations: saving with optional column order and transforms, reading
 * fields, and converting, each asynchronous.
 */
using lorledex.api.Entities;
using lorledex.entities;
using System.Threading.Tasks;

namespace lorledex.inout.Interfaces;

public interface IGeoJSONFileImportService
{
    /// <summary>
    /// Both optional arrays default to null.
    /// </summary>
    Task<GDALTransformResult> SaveAsGeoJSONFile(string sourceGeoJsonFilePath, string destinationGeoJSONFilePath, lorledex.api.Entities.Field[] orderedFields = null, FieldTransformationOptions[] transformOptions = null);
    Task<ImportResult?> GetFields(string geoJSONFilePath);

    Task<ImportResult> ConvertToGeoJSON(string geoJSONFilePath);


}
