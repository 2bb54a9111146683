/*
 * Drives GDAL's command-line tools for CSV point data: ogrinfo reads a file's fields and extent,
 * gdaltransform reprojects that extent to EPSG:4326, and ogr2ogr converts CSV to GeoJSON and
 * GeoJSON back to CSV. Each method builds an argument string, awaits ProcessWorker.ExecuteProcess
 * and passes the task to FileWorkerHelper.ResultOK together with the payload it returns.
 * GetFileColumns also runs FindDateFields on the same file, so text columns that hold dates get a
 * date type. Temporary projection and SQL files are created for each call and deleted in finally
 * blocks once their process has finished.
 */
using lorledex.api.Entities;
using lorledex.entities.Base;
using lorledex.helper;
using lorledex.inout.Interfaces;
using lorledex.inout.NewtonsoftJson;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Threading.Tasks;

namespace lorledex.inout.FileWorkers
{
    public class CsvFileWorker : ICsvFileWorker
    {
        /// <summary>
        /// Prefixes each double quote with a backslash before the value is placed between quotes in
        /// an argument string, e.g. a"b becomes a\"b. A null value passes through, and
        /// string.Format renders it as empty text.
        /// </summary>
        private static string EscapeArg(string value)
        {
            return value?.Replace("\"", "\\\"");
        }

        /// <summary>
        /// Returns the field names, types, coordinate system and extent of the CSV's point layer.
        /// Failures are recorded in the payload instead of being thrown.
        /// </summary>
        public async Task<GetFileInformationResult> GetFileColumns(string csvFilePath, string longitudeFieldName, string latitudeFieldName)
        {
            // ogrinfo runs read-only (-ro) in summary mode (-so) on the layer named after the file
            // without its extension. The open options treat the first row as the header, detect
            // column types, and take X and Y from the given longitude and latitude columns without
            // also keeping them as attributes.
            var processArgs4Info = string.Format("-ro -so \"{0}\" \"{1}\" -oo HEADERS=YES -oo AUTODETECT_TYPE=YES -oo X_POSSIBLE_NAMES=\"{2}\" -oo Y_POSSIBLE_NAMES=\"{3}\" -oo KEEP_GEOM_COLUMNS=NO"
                , EscapeArg(csvFilePath), EscapeArg(Path.GetFileNameWithoutExtension(csvFilePath)), EscapeArg(longitudeFieldName), EscapeArg(latitudeFieldName));
            var processArgs4Transform = string.Format("-t_srs EPSG:4326"
               );
            // The process is started here, before the try, and is only awaited inside it.
            var task4Info = ProcessWorker.ExecuteProcess(AppPaths.OGRInfoExe, processArgs4Info, 2000000);
            GetFileInformationResult payload = new GetFileInformationResult();
            try
            {
                await Task.WhenAll(task4Info);
                // Stdout is parsed only when ResultOK accepts the task; otherwise the method
                // returns the payload without parsing anything.
                if (FileWorkerHelper.ResultOK(task4Info, payload, processArgs4Info, true))
                {
                    var results4Info = task4Info.Result;
                    var ogrinfoText = results4Info.StdOut;
                    payload.FeatureCollection = GDALWorker.ParseOgrInfo(ogrinfoText, true);

                    //check for special date/datetime fields
                    var dateFieldResult = FindDateFields(csvFilePath);
                    // WhenAny waits without rethrowing. Date detection is optional: if it faults, the
                    // fields keep the types ogrinfo reported.
                    await Task.WhenAny(dateFieldResult);
                    // A faulted or unfinished task leaves every field type as ogrinfo reported it.
                    if (dateFieldResult.IsCompleted && !dateFieldResult.IsFaulted)
                    {
                        var specialDateFields = dateFieldResult.Result;
                        // Each detected date column is matched to a payload field by name (Item2),
                        // and only a field that ogrinfo typed as String is changed. Example:
                        // ogrinfo reports 'visited' as String and FindDateFields returns
                        // ('visited', 'DateTime'), so that field gets Item3 'DateTime'. A column
                        // typed Integer stays Integer.
                        for (int i = 0; i < specialDateFields.Count; i++)
                        {
                            for (int j = 0; j < payload.FeatureCollection.Fields.Count; j++)
                            {
                                if (specialDateFields[i].Item1.Equals(payload.FeatureCollection.Fields[j].Item2)
                                    && payload.FeatureCollection.Fields[j].Item3.Equals("String"))
                                {
                                    // Tuples are immutable, so the entry is replaced by a new
                                    // tuple that copies the other four items and changes only the
                                    // type.
                                    payload.FeatureCollection.Fields[j] = new Tuple<string, string, string, int, int>(payload.FeatureCollection.Fields[j].Item1,
                                        payload.FeatureCollection.Fields[j].Item2, specialDateFields[i].Item2, payload.FeatureCollection.Fields[j].Item4, payload.FeatureCollection.Fields[j].Item5);
                                }

                            }
                        }
                    }

                    //write out the projection info
                    var projFilePath = FileWorkerHelper.GenerateTempProjectionFilePath();
                    // The layer's coordinate-system text goes to a temporary file, which the
                    // finally block below deletes.
                    File.WriteAllText(projFilePath, payload.FeatureCollection.CoordSys);

                    //get the transformed coordinates
                    var extendsArgsList = new string[]
                  {
                    string.Format(CultureInfo.InvariantCulture, "{0} {1}",payload.FeatureCollection.XMin,payload.FeatureCollection.YMin),
                    string.Format(CultureInfo.InvariantCulture, "{0} {1}",payload.FeatureCollection.XMax,payload.FeatureCollection.YMax)
                  };
                    // The two corners of the extent, 'XMin YMin' and 'XMax YMax', are handed to
                    // the process call. They are formatted with InvariantCulture so decimals
                    // always use a point, e.g. 12.5 rather than 12,5 under a comma locale.
                    var task4Transform = ProcessWorker.ExecuteProcess(AppPaths.GDALTransformExe, processArgs4Transform, extendsArgsList, 2000000);
                    try
                    {
                        await Task.WhenAll(task4Transform);
                    }
                    finally
                    {
                        // Deleting in finally removes the projection file even when the transform
                        // faults; that exception then reaches the outer catch.
                        await FileHelper.Delete(projFilePath);
                    }

                    // When this check fails, the extent keeps the values ogrinfo reported.
                    if (FileWorkerHelper.ResultOK(task4Transform, payload, processArgs4Transform))
                    {
                        var results4Transform = task4Transform.Result;
                        var gdaltransformText = results4Transform.StdOut;
                        GDALWorker.parseCoordinates(payload.FeatureCollection, gdaltransformText);
                    }
                }
            }
            catch (Exception ex)
            {
                // Any exception from the steps above, including writing or deleting the temporary
                // file, is handed to HandleException with the payload, and the method still
                // returns normally.
                FileWorkerHelper.HandleException(payload, ex, "An error occurred while processing the CSV file:");
            }
            return payload;
        }

        /// <summary>
        /// Runs CsvWorker.FindDateFields on a started Task and always splits cells at commas. An
        /// exception inside it faults the returned task.
        /// </summary>
        public async Task<List<Tuple<string, string>>> FindDateFields(string csvFilePath)
        {
            Task<List<Tuple<string, string>>> task;
            task = new Task<List<Tuple<string, string>>>(() => { return CsvWorker.FindDateFields(csvFilePath, ","); });
            task.Start();
            await Task.WhenAll(task);
            return task.Result;
        }
        /// <summary>
        /// Converts the CSV to GeoJSON in EPSG:4326 with ogr2ogr, keeping 2D geometry only and
        /// skipping features that fail. isMerge selects the rules: a merge may leave out the
        /// coordinate columns, but a new dataset may not.
        /// </summary>
        public async Task<ProcessResult> ConvertToGeoJSON(string csvFilePath, string outFile, bool isMerge, string longitudeFieldName, string latitudeFieldName)
        {
            var format = "GeoJSON";
            var processArgs = string.Format("-skipfailures -f \"{0}\" -dim XY -s_srs EPSG:4326 -t_srs EPSG:4326 \"{1}\" \"{2}\" -oo HEADERS=YES -oo AUTODETECT_TYPE=YES -oo KEEP_SOURCE_COLUMNS=YES  -oo X_POSSIBLE_NAMES=\"{3}\" -oo Y_POSSIBLE_NAMES=\"{4}\" -oo KEEP_GEOM_COLUMNS=NO"
                , format, EscapeArg(outFile), EscapeArg(csvFilePath), EscapeArg(longitudeFieldName), EscapeArg(latitudeFieldName));
            if (isMerge)
            {
                // When both names are given, the driver reads X and Y from those columns.
                // Otherwise the X and Y options are left out of the arguments.
                if (!string.IsNullOrEmpty(longitudeFieldName) && !string.IsNullOrEmpty(latitudeFieldName))
                {
                    processArgs = string.Format("-skipfailures -f \"{0}\" -dim XY -s_srs EPSG:4326 -t_srs EPSG:4326 \"{1}\" \"{2}\" -oo HEADERS=YES -oo AUTODETECT_TYPE=YES -oo KEEP_SOURCE_COLUMNS=YES  -oo X_POSSIBLE_NAMES=\"{3}\" -oo Y_POSSIBLE_NAMES=\"{4}\" -oo KEEP_GEOM_COLUMNS=NO"
                  , format, EscapeArg(outFile), EscapeArg(csvFilePath), EscapeArg(longitudeFieldName), EscapeArg(latitudeFieldName));
                }
                else
                {
                    processArgs = string.Format("-skipfailures -f \"{0}\" -dim XY -s_srs EPSG:4326 -t_srs EPSG:4326 \"{1}\" \"{2}\" -oo HEADERS=YES -oo AUTODETECT_TYPE=YES -oo KEEP_SOURCE_COLUMNS=YES"
                  , format, EscapeArg(outFile), EscapeArg(csvFilePath));
                }
            }
            else
            {
                if (!string.IsNullOrEmpty(longitudeFieldName) && !string.IsNullOrEmpty(latitudeFieldName))
                {
                    // For a new dataset, the -where clause filters out rows with no geometry, and
                    // WRITE_BBOX adds bounding boxes to the output.
                    processArgs = string.Format("-where \"OGR_GEOMETRY IS NOT NULL\" -dim XY -skipfailures -f \"{0}\" -s_srs EPSG:4326 -t_srs EPSG:4326 \"{1}\" \"{2}\" -lco WRITE_BBOX=YES -oo HEADERS=YES -oo AUTODETECT_TYPE=YES -oo KEEP_SOURCE_COLUMNS=YES  -oo X_POSSIBLE_NAMES=\"{3}\" -oo Y_POSSIBLE_NAMES=\"{4}\" -oo KEEP_GEOM_COLUMNS=NO"
                      , format, EscapeArg(outFile), EscapeArg(csvFilePath), EscapeArg(longitudeFieldName), EscapeArg(latitudeFieldName));
                }
                else
                {
                    // This is thrown before any process runs and outside the try, so it reaches
                    // the caller instead of the payload.
                    throw new ArgumentException("Longitude and latitude must be specified for new and appended CSV datasets");
                }
            }
            var payload = new ProcessResult();
            try
            {
                var task = ProcessWorker.ExecuteProcess(AppPaths.OGR2OGRExe, processArgs, 2000000);
                await Task.WhenAll(task);
                FileWorkerHelper.ResultOK(task, payload, processArgs);
            }
            catch (GeometryNotFoundException gex)
            {
                // GeometryNotFoundException goes up to the caller; every other exception is handed
                // to HandleException with the payload.
                throw gex;
            }
            catch (Exception ex)
            {
                FileWorkerHelper.HandleException(payload, ex, "An error occurred while converting the CSV file to GeoJSON.");
            }
            return payload;
        }
        /// <summary>
        /// Performs the same conversion as the non-merge path of the overload above, so both
        /// coordinate column names are required.
        /// </summary>
        public async Task<ProcessResult> ConvertToGeoJSON(string csvFilePath, string outFile, string longitudeFieldName, string latitudeFieldName)
        {
            var format = "GeoJSON";
            var processArgs = string.Format("-skipfailures -f \"{0}\" -dim XY -s_srs EPSG:4326 -t_srs EPSG:4326 \"{1}\" \"{2}\" -oo HEADERS=YES -oo AUTODETECT_TYPE=YES -oo KEEP_SOURCE_COLUMNS=YES  -oo X_POSSIBLE_NAMES=\"{3}\" -oo Y_POSSIBLE_NAMES=\"{4}\" -oo KEEP_GEOM_COLUMNS=NO"
                , format, EscapeArg(outFile), EscapeArg(csvFilePath), EscapeArg(longitudeFieldName), EscapeArg(latitudeFieldName));

            if (!string.IsNullOrEmpty(longitudeFieldName) && !string.IsNullOrEmpty(latitudeFieldName))
            {
                processArgs = string.Format("-where \"OGR_GEOMETRY IS NOT NULL\" -dim XY -skipfailures -f \"{0}\" -s_srs EPSG:4326 -t_srs EPSG:4326 \"{1}\" \"{2}\" -lco WRITE_BBOX=YES -oo HEADERS=YES -oo AUTODETECT_TYPE=YES -oo KEEP_SOURCE_COLUMNS=YES  -oo X_POSSIBLE_NAMES=\"{3}\" -oo Y_POSSIBLE_NAMES=\"{4}\" -oo KEEP_GEOM_COLUMNS=NO"
                    , format, EscapeArg(outFile), EscapeArg(csvFilePath), EscapeArg(longitudeFieldName), EscapeArg(latitudeFieldName));
            }
            else
            {
                throw new ArgumentException("Longitude and latitude must be specified for new and appended CSV datasets");
            }

            var payload = new ProcessResult();
            try
            {
                var task = ProcessWorker.ExecuteProcess(AppPaths.OGR2OGRExe, processArgs, 2000000);
                await Task.WhenAll(task);
                FileWorkerHelper.ResultOK(task, payload, processArgs);
            }
            catch (GeometryNotFoundException gex)
            {
                throw gex;
            }
            catch (Exception ex)
            {
                FileWorkerHelper.HandleException(payload, ex, "An error occurred while converting the CSV file to GeoJSON");
            }
            return payload;
        }

        /// <summary>
        /// Writes a GeoJSON file out as CSV, with geometry written as X and Y columns
        /// (GEOMETRY=AS_XY). When orderedFields is given, the columns and their order come from an
        /// SQL statement that GDALWorker.GetGDALSQL builds for the layer named after the source
        /// file.
        /// </summary>
        public async Task<GDALTransformResult> SaveFile(string sourceGeoJsonFilePath, string destinationCSVFilePath
              , Field[] orderedFields, FieldTransformationOptions[] transformOptions)
        {
            await AppPathWorker.PrepareForExport(destinationCSVFilePath);

            var format = "CSV";
            await lorledex.helper.FileHelper.AwaitFile(sourceGeoJsonFilePath);
            // The temporary SQL path is made on every call, and the finally block deletes it even
            // when no SQL was written to it.
            var sqlTempPath = FileWorkerHelper.GenerateTempSqlFilePath();
            var processArgs = string.Format("-skipfailures -f \"{0}\" \"{1}\" \"{2}\" -lco GEOMETRY=AS_XY"
                  , format, EscapeArg(destinationCSVFilePath), EscapeArg(sourceGeoJsonFilePath));
            if (orderedFields != null)
            {
                // ogr2ogr reads the statement from the file named after @, so the SQL text is not
                // placed on the command line.
                processArgs = string.Format("-skipfailures -f \"{0}\" -sql @\"{1}\" \"{2}\" \"{3}\" -lco GEOMETRY=AS_XY"
                    , format, EscapeArg(sqlTempPath), EscapeArg(destinationCSVFilePath), EscapeArg(sourceGeoJsonFilePath));
                // The file must be written before the process below is started, because ogr2ogr
                // reads it from there.
                File.WriteAllText(sqlTempPath, GDALWorker.GetGDALSQL(orderedFields, transformOptions, Path.GetFileNameWithoutExtension(sourceGeoJsonFilePath)));
            }

            var task = ProcessWorker.ExecuteProcess(AppPaths.OGR2OGRExe, processArgs, 2000000);
            GDALTransformResult payload = new GDALTransformResult();
            try
            {
                await Task.WhenAll(task);
                FileWorkerHelper.ResultOK(task, payload, processArgs);
            }
            catch (Exception ex)
            {
                FileWorkerHelper.HandleException(payload, ex, "An error occurred while creating the CSV file");
            }
            finally
            {
                await lorledex.helper.FileHelper.Delete(sqlTempPath);
            }

            return payload;
        }

    }
}
