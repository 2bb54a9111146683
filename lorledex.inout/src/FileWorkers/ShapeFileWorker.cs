/*
 * Wraps the GDAL command-line tools for ESRI shapefiles. GetFileColumns runs ogrinfo for a layer
 * summary and parses it, then sends the layer's extent corners through gdaltransform to get a
 * WGS84 bounding box. ConvertToGeoJSON runs ogr2ogr to produce reprojected GeoJSON, and SaveFile
 * runs ogr2ogr again to write GeoJSON back out as one or more shapefiles split by geometry kind.
 * FileWorkerHelper fills each method's payload from the process result or from a caught exception.
 * Temporary projection and SQL files are deleted in finally blocks, so they are removed even when
 * a run fails.
 */
using lorledex.api.Entities;
using lorledex.entities.Base;
using lorledex.inout.NewtonsoftJson;

namespace lorledex.inout.FileWorkers;

public class ShapeFileWorker : Interfaces.IShapeFileWorker
{
    public async Task<GetFileInformationResult> GetFileColumns(string shapeFilePath)
    {
        var payload = new GetFileInformationResult();

        // ogrinfo opens the file read-only (-ro) and prints only the layer summary (-so), so no
        // features are listed. The layer is named after the file, e.g. "C:\data\parcels.shp" gives
        // layer "parcels".
        string? processArgs4Info = string.Format("-ro -so \"{0}\" \"{1}\" ", shapeFilePath, Path.GetFileNameWithoutExtension(shapeFilePath));

        var result = ProcessWorker.ExecuteProcess(AppPaths.OGRInfoExe, processArgs4Info);
        try
        {
            // Awaiting the single task here means result.Result below is already complete and does
            // not block.
            await Task.WhenAll(result);
            if (FileWorkerHelper.ResultOK(result, payload, processArgs4Info, true))
            {
                string ogrInfo = result.Result.StdOut;
                payload.FeatureCollection = GDALWorker.ParseOgrInfo(ogrInfo);

                // process the projection file
                string projFilePath = FileWorkerHelper.GenerateTempProjectionFilePath();
                // The coordinate system text from the ogrinfo summary is written to a temp file so
                // gdaltransform can read it as the source SRS.
                File.WriteAllText(projFilePath, payload.FeatureCollection.CoordSys);

                string? processArgs4Projection = string.Format("-s_srs \"{0}\" -t_srs EPSG:4326", projFilePath);
                // FormattableString.Invariant keeps a dot as the decimal separator whatever the
                // current culture. For example, XMin 502000.5 and YMin 6960000.25 become "502000.5
                // 6960000.25" rather than "502000,5 6960000,25". The two strings are the min and
                // max corners of the extent.
                string[] pts = { FormattableString.Invariant($"{ payload.FeatureCollection.XMin } { payload.FeatureCollection.YMin }"), FormattableString.Invariant($"{ payload.FeatureCollection.XMax } { payload.FeatureCollection.YMax }") };
                // result is reused for the transform run, and the two corner strings are handed to
                // ExecuteProcess as the input to transform.
                result = ProcessWorker.ExecuteProcess(AppPaths.GDALTransformExe, processArgs4Projection, pts);
                try
                {
                    await Task.WhenAll(result);
                }
                finally
                {
                    // The projection file is removed whether the transform finishes or throws; an
                    // exception still reaches the outer catch after this.
                    await lorledex.helper.FileHelper.Delete(projFilePath);
                }

                // Bounding box parsing runs only when the transform is reported OK; the
                // FeatureCollection parsed from ogrinfo is already on the payload either way.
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
            // Exceptions from either run, the file write or parsing all end here and are recorded
            // on the same payload, which is still returned.
            FileWorkerHelper.HandleException(payload, exception, "An error occurred while processing the Shape file:");
        }

        return payload;
    }

    public async Task<ProcessResult> ConvertToGeoJSON(string shapeFilePath, string outFile)
    {
        string outputFormat = "GeoJSON";
        // -dim XY drops Z and M values, -t_srs EPSG:4326 reprojects to WGS84 longitude/latitude,
        // and WRITE_BBOX=YES asks the GeoJSON driver to write bbox members. -skipfailures lets
        // ogr2ogr carry on past features it cannot write. The output file comes before the source,
        // as ogr2ogr expects.
        var processArgs = string.Format("-skipfailures -f \"{0}\" -dim XY -t_srs EPSG:4326 -lco WRITE_BBOX=YES \"{1}\" \"{2}\"", outputFormat, outFile, shapeFilePath);
        var payload = new ProcessResult();
        try
        {
            var result = ProcessWorker.ExecuteProcess(AppPaths.OGR2OGRExe, processArgs);
            // The boolean from the ResultOK check below is not used; callers read success or
            // failure from the returned payload.
            await Task.WhenAll(result);

            // check results
            FileWorkerHelper.ResultOK(result, payload, processArgs);
        }
        catch (Exception exception)
        {
            FileWorkerHelper.HandleException(payload, exception, "An error occurred while converting the SHP file to GeoJSON");
        }

        return payload;
    }

    /// <summary>
    /// Writes the GeoJSON to shapefiles with ogr2ogr, one run per allowed geometry kind, always in
    /// the order point, line, polygon.
    /// </summary>
    public async Task<GDALTransformResult> SaveFile(string sourceGeoJsonFile, string destShapeFile, List<string> allowedGeometryTypes, Field[] orderedFields, FieldTransformationOptions[] transformOptions)
    {
        //--- Delete before Save
        await AppPathWorker.PrepareForExport(destShapeFile);
        string outputFormat = "ESRI Shapefile";

        // With exactly one allowed type all three paths stay equal to destShapeFile, so the single
        // matching run writes straight to the requested file.
        string pointDestShapeFile = destShapeFile;
        string lineDestShapeFile = destShapeFile;
        string polygonDestShapeFile = destShapeFile;
        // A null list means all three kinds, and more than one entry needs separate files because
        // a shapefile holds one geometry kind. Example: "C:\out\roads.shp" becomes
        // "C:\out\roads_point.shp", "roads_line.shp" and "roads_region.shp". An empty list keeps
        // the single path but matches no kind below, so nothing is written and the payload with an
        // empty message comes back.
        if (allowedGeometryTypes is null || (allowedGeometryTypes is not null && allowedGeometryTypes.Count > 1))
        {
            pointDestShapeFile = Path.Combine(Path.GetDirectoryName(destShapeFile), Path.GetFileNameWithoutExtension(destShapeFile) + "_point" + Path.GetExtension(destShapeFile));
            lineDestShapeFile = Path.Combine(Path.GetDirectoryName(destShapeFile), Path.GetFileNameWithoutExtension(destShapeFile) + "_line" + Path.GetExtension(destShapeFile));
            polygonDestShapeFile = Path.Combine(Path.GetDirectoryName(destShapeFile), Path.GetFileNameWithoutExtension(destShapeFile) + "_region" + Path.GetExtension(destShapeFile));

            // Type names are matched with List.Contains, so they must be exactly "point", "line"
            // or "polygon"; "Point" matches nothing here or in the runs below.
            if (allowedGeometryTypes is null || (allowedGeometryTypes is not null && allowedGeometryTypes.Contains("point")))
            {
                await AppPathWorker.PrepareForExport(pointDestShapeFile);
            }

            if (allowedGeometryTypes is null || (allowedGeometryTypes is not null && allowedGeometryTypes.Contains("line")))
            {
                await AppPathWorker.PrepareForExport(lineDestShapeFile);
            }

            if (allowedGeometryTypes is null || (allowedGeometryTypes is not null && allowedGeometryTypes.Contains("polygon")))
            {
                await AppPathWorker.PrepareForExport(polygonDestShapeFile);
            }
        }


        // The source GeoJSON goes through FileHelper.AwaitFile before any run reads it.
        await lorledex.helper.FileHelper.AwaitFile(sourceGeoJsonFile);

        // Without orderedFields, no "-sql" option is used, and "-where" limits each run to its
        // geometry type.
        string processArgsPoints = string.Format("-skipfailures -f \"{0}\" -where \"OGR_GEOMETRY='Point' OR OGR_GEOMETRY='MULTIPOINT'\" \"{1}\" \"{2}\"", outputFormat, pointDestShapeFile, sourceGeoJsonFile);
        string processArgsLines = string.Format("-skipfailures -f \"{0}\" -where \"OGR_GEOMETRY='LineString' OR OGR_GEOMETRY='MULTILINESTRING'\" \"{1}\" \"{2}\"", outputFormat, lineDestShapeFile, sourceGeoJsonFile);
        string processArgsPolygons = string.Format("-skipfailures -f \"{0}\" -where \"OGR_GEOMETRY='Polygon' OR OGR_GEOMETRY='MULTIPOLYGON'\" \"{1}\" \"{2}\"", outputFormat, polygonDestShapeFile, sourceGeoJsonFile);

        // All three temp SQL paths are created even when orderedFields is null. In that case
        // nothing is written to them. All three are deleted once the runs end.
        var tempSqlPointFilePath = GenerateTempSqlPointFilePath();
        var tempSqlLineFilePath = GenerateTempSqlLineFilePath();
        var tempSqlRegionFilePath = GenerateTempSqlRegionFilePath();

        // Ordering of Columns
        if (orderedFields is not null)
        {
            // Each SQL statement selects the ordered columns from the layer named after the source
            // file and filters by OGR_GEOMETRY. Multi-geometries are included with their single
            // kind.
            File.WriteAllText(tempSqlPointFilePath, GDALWorker.GetGDALSQL(orderedFields, " WHERE OGR_GEOMETRY='Point' OR OGR_GEOMETRY='MULTIPOINT'", transformOptions, Path.GetFileNameWithoutExtension(sourceGeoJsonFile)));
            File.WriteAllText(tempSqlLineFilePath, GDALWorker.GetGDALSQL(orderedFields, " WHERE OGR_GEOMETRY='LineString' OR OGR_GEOMETRY='MULTILINESTRING'", transformOptions, Path.GetFileNameWithoutExtension(sourceGeoJsonFile)));
            File.WriteAllText(tempSqlRegionFilePath, GDALWorker.GetGDALSQL(orderedFields, "WHERE OGR_GEOMETRY='Polygon' OR OGR_GEOMETRY='MULTIPOLYGON'", transformOptions, Path.GetFileNameWithoutExtension(sourceGeoJsonFile)));

            // The "@" before the path makes ogr2ogr read the SQL statement from that file instead
            // of the command line. The -where filter is not passed in this form because the
            // statement carries its own WHERE.
            processArgsPoints = string.Format("-skipfailures -f \"{0}\" -sql @\"{1}\" \"{2}\" \"{3}\"", outputFormat, tempSqlPointFilePath, pointDestShapeFile, sourceGeoJsonFile);
            processArgsLines = string.Format("-skipfailures -f \"{0}\" -sql @\"{1}\" \"{2}\" \"{3}\"", outputFormat, tempSqlLineFilePath, lineDestShapeFile, sourceGeoJsonFile);
            processArgsPolygons = string.Format("-skipfailures -f \"{0}\" -sql @\"{1}\" \"{2}\" \"{3}\"", outputFormat, tempSqlRegionFilePath, polygonDestShapeFile, sourceGeoJsonFile);
        }

        // payload gathers the outcome across the kinds written, and Message starts empty so each
        // kind can append to it.
        var payload = new GDALTransformResult() { Message = "" };

        var payloadPoints = new GDALTransformResult();
        var payloadLines = new GDALTransformResult();
        var payloadPolygons = new GDALTransformResult();

        try
        {
            if (allowedGeometryTypes is null || (allowedGeometryTypes is not null && allowedGeometryTypes.Contains("point")))
            {
                var resultPoint = ProcessWorker.ExecuteProcess(AppPaths.OGR2OGRExe, processArgsPoints);
                await Task.WhenAll(resultPoint);
                // The first failed type returns its own payload at once. Later types are not
                // written.
                if (!FileWorkerHelper.ResultOK(resultPoint, payloadPoints, processArgsPoints))
                {
                    return payloadPoints;
                }

                // WorkingFolder and Success are overwritten by each later kind, so they end up
                // describing the last kind written, and WorkingFolder holds that file's path.
                payload.WorkingFolder = pointDestShapeFile;
                payload.Success = payloadPoints.Success;
                payload.Message = "Point features saved to " + pointDestShapeFile;
            }

            if (allowedGeometryTypes is null || (allowedGeometryTypes is not null && allowedGeometryTypes.Contains("line")))
            {
                var resultLine = ProcessWorker.ExecuteProcess(AppPaths.OGR2OGRExe, processArgsLines);
                await Task.WhenAll(resultLine);
                if (!FileWorkerHelper.ResultOK(resultLine, payloadLines, processArgsLines))
                {
                    return payloadLines;
                }

                payload.WorkingFolder = lineDestShapeFile;
                payload.Success = payloadLines.Success;
                // Message is appended rather than replaced. With only "line" and "polygon" allowed
                // it becomes "\nLine features saved to ...\nRegion features saved to ...",
                // starting with a newline.
                payload.Message += "\nLine features saved to " + lineDestShapeFile;
            }

            if (allowedGeometryTypes is null || (allowedGeometryTypes is not null && allowedGeometryTypes.Contains("polygon")))
            {
                var resultPolygon = ProcessWorker.ExecuteProcess(AppPaths.OGR2OGRExe, processArgsPolygons);
                await Task.WhenAll(resultPolygon);
                if (!FileWorkerHelper.ResultOK(resultPolygon, payloadPolygons, processArgsPolygons))
                {
                    return payloadPolygons;
                }

                payload.WorkingFolder = polygonDestShapeFile;
                payload.Success = payloadPolygons.Success;
                payload.Message += "\nRegion features saved to " + polygonDestShapeFile;
            }
        }
        catch (Exception exception)
        {
            FileWorkerHelper.HandleException(payload, exception, "An error occurred while creating the Shape file");
        }
        finally
        {
            // This also runs after the early returns above, so the temp SQL files are removed
            // whether a run succeeded, failed or threw.
            await lorledex.helper.FileHelper.Delete(tempSqlPointFilePath);
            await lorledex.helper.FileHelper.Delete(tempSqlLineFilePath);
            await lorledex.helper.FileHelper.Delete(tempSqlRegionFilePath);
        }

        return payload;
    }

    /// <summary>
    /// Each call creates the temp folder if it is missing, then adds a new GUID to the name so
    /// concurrent saves do not share a SQL file. The line and region variants differ only in the
    /// file name prefix.
    /// </summary>
    private static string GenerateTempSqlPointFilePath()
    {
        var tempFolder = lorledex.helper.PathHelper.TemporaryFolder;
        if (!Directory.Exists(tempFolder))
        {
            Directory.CreateDirectory(tempFolder);
        }

        return Path.Combine(tempFolder, $"sql_point_{Guid.NewGuid().ToString()}.tmp");
    }

    private static string GenerateTempSqlLineFilePath()
    {
        var tempFolder = lorledex.helper.PathHelper.TemporaryFolder;
        if (!Directory.Exists(tempFolder))
        {
            Directory.CreateDirectory(tempFolder);
        }

        return Path.Combine(tempFolder, $"sql_line_{Guid.NewGuid().ToString()}.tmp");
    }

    private static string GenerateTempSqlRegionFilePath()
    {
        var tempFolder = lorledex.helper.PathHelper.TemporaryFolder;
        if (!Directory.Exists(tempFolder))
        {
            Directory.CreateDirectory(tempFolder);
        }

        return Path.Combine(tempFolder, $"sql_region_{Guid.NewGuid().ToString()}.tmp");
    }
}
