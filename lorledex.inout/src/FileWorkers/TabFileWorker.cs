/*
 * Runs the same GDAL pipeline as the shapefile worker, for MapInfo TAB files. It gets an ogrinfo
 * summary plus a gdaltransform pass for a WGS84 extent, uses ogr2ogr to convert to GeoJSON, and
 * uses ogr2ogr to write back to TAB. Unlike the shapefile save, the TAB save writes a single file
 * with no split by geometry kind. Its column-ordering SQL carries no geometry filter.
 */
using lorledex.api.Entities;
using lorledex.entities.Base;
using lorledex.inout.NewtonsoftJson;

namespace lorledex.inout.FileWorkers;

public class TabFileWorker : Interfaces.ITabFileWorker
{
    public async Task<GetFileInformationResult> GetFileColumns(string tabFilePath)
    {
        var payload = new GetFileInformationResult();

        string processArgs4Info = string.Format("-ro -so \"{0}\" \"{1}\" ", tabFilePath, Path.GetFileNameWithoutExtension(tabFilePath));

        var result = ProcessWorker.ExecuteProcess(AppPaths.OGRInfoExe, processArgs4Info);
        try
        {
            await Task.WhenAll(result);
            if (FileWorkerHelper.ResultOK(result, payload, processArgs4Info, true))
            {
                string ogrInfo = result.Result.StdOut;
                payload.FeatureCollection = GDALWorker.ParseOgrInfo(ogrInfo);

                // process the projection file
                string projFilePath = FileWorkerHelper.GenerateTempProjectionFilePath();
                File.WriteAllText(projFilePath, payload.FeatureCollection.CoordSys);

                string? processArgs4Projection = string.Format("-s_srs \"{0}\" -t_srs EPSG:4326", projFilePath);
                // Invariant formatting keeps "." as the decimal separator, so each corner reaches
                // gdaltransform as two plain numbers regardless of culture.
                string[] pts = { FormattableString.Invariant($"{ payload.FeatureCollection.XMin } { payload.FeatureCollection.YMin }"), FormattableString.Invariant($"{ payload.FeatureCollection.XMax } { payload.FeatureCollection.YMax }") };
                result = ProcessWorker.ExecuteProcess(AppPaths.GDALTransformExe, processArgs4Projection, pts);
                try
                {
                    await Task.WhenAll(result);
                }
                finally
                {
                    // The projection file is deleted even if the transform throws, before the
                    // exception reaches the catch below.
                    await lorledex.helper.FileHelper.Delete(projFilePath);
                }

                if (FileWorkerHelper.ResultOK(result, payload, processArgs4Projection))
                {
                    // Parsing bounding box
                    string gdalTransformOutput = result.Result.StdOut;
                    GDALWorker.parseCoordinates(payload.FeatureCollection, gdalTransformOutput);
                }
            }
        }
        catch (Exception exception)
        {
            FileWorkerHelper.HandleException(payload, exception, "An error occurred while processing the MapInfo TAB file:");
        }

        return payload;
    }

    public async Task<ProcessResult> ConvertToGeoJSON(string tabFilePath, string outFile)
    {
        string outputFormat = "GeoJSON";
        // The -where clause drops features with no geometry before conversion, and no -dim XY
        // option is passed here. The doubled quotes are verbatim-string escapes for literal quote
        // characters.
        var processArgs = string.Format(@"-where ""OGR_GEOMETRY IS NOT NULL"" -skipfailures -f ""{0}"" -t_srs EPSG:4326 -lco WRITE_BBOX=YES ""{1}"" ""{2}""", outputFormat, outFile, tabFilePath);
        var payload = new ProcessResult();
        try
        {
            var result = ProcessWorker.ExecuteProcess(AppPaths.OGR2OGRExe, processArgs);
            await Task.WhenAll(result);

            // check results
            FileWorkerHelper.ResultOK(result, payload, processArgs);
        }
        catch (Exception exception)
        {
            FileWorkerHelper.HandleException(payload, exception, "An error occurred while converting the TAB file to GeoJSON");
        }

        return payload;
    }

    public async Task<GDALTransformResult> SaveFile(string sourceGeoJsonFilePath, string destinationTabFilePath, lorledex.api.Entities.Field[] orderedFields, FieldTransformationOptions[] transformOptions)
    {
        //--- Delete before Save
        await AppPathWorker.PrepareForExport(destinationTabFilePath);
        // "MapInfo File" is the OGR driver name for TAB output; the destination has already been
        // cleared by PrepareForExport.
        string outputFormat = "MapInfo File";

        await lorledex.helper.FileHelper.AwaitFile(sourceGeoJsonFilePath);

        // The temp SQL path is created even when orderedFields is null; the finally below deletes
        // it either way.
        var tempSqlFilePath = FileWorkerHelper.GenerateTempSqlFilePath();
        string? processArgs = string.Format("-skipfailures -f \"{0}\" \"{1}\" \"{2}\"", outputFormat, destinationTabFilePath, sourceGeoJsonFilePath);

        // Ordering of Columns
        if (orderedFields is not null)
        {
            processArgs = string.Format("-skipfailures -f \"{0}\" -sql @\"{1}\" \"{2}\" \"{3}\"", outputFormat, tempSqlFilePath, destinationTabFilePath, sourceGeoJsonFilePath);
            // This GetGDALSQL overload takes no WHERE clause, so every feature goes into the one
            // TAB file. It is given the source file name without extension, which ogr2ogr uses as
            // the GeoJSON layer name.
            File.WriteAllText(tempSqlFilePath, GDALWorker.GetGDALSQL(orderedFields, transformOptions, Path.GetFileNameWithoutExtension(sourceGeoJsonFilePath)));
        }

        var result = ProcessWorker.ExecuteProcess(AppPaths.OGR2OGRExe, processArgs);
        var payload = new GDALTransformResult();
        try
        {
            // The boolean from the ResultOK check below is ignored; the payload carries the
            // outcome to the caller.
            await Task.WhenAll(result);

            // check results
            FileWorkerHelper.ResultOK(result, payload, processArgs);
        }
        catch (Exception exception)
        {
            FileWorkerHelper.HandleException(payload, exception, "An error occurred while creating the MapInfo TAB file");
        }
        finally
        {
            await lorledex.helper.FileHelper.Delete(tempSqlFilePath);
        }

        return payload;
    }
}
