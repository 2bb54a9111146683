/*
 * Wraps the GDAL command-line tools ogrinfo, ogr2ogr and gdaltransform. With them, GeoJSON,
 * GeoPackage and KML files can be inspected, converted to GeoJSON in EPSG:4326, and written back
 * out in each format. Each worker method builds an argument string, starts the tool through
 * ProcessWorker, awaits it, and hands the finished task to FileWorkerHelper.ResultOK, which sets
 * Success, Message and Error on the result object; exceptions caught in the try blocks go to
 * FileWorkerHelper.HandleException instead. Column lookups chain up to three tool runs and pass
 * the coordinate system through a temporary .prj file. Exports pass field order and
 * transformations through a temporary SQL file, and both kinds of temporary file are deleted in
 * finally blocks.
 */
using System;
using System.Threading.Tasks;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text.RegularExpressions;

using lorledex.helper;

using lorledex.entities.Base;
using lorledex.api.Entities;

using lorledex.inout.NewtonsoftJson;
using lorledex.inout.Interfaces;

namespace lorledex.inout.FileWorkers
{
    /// <summary>
    /// Shared by all three workers: temporary path generation, argument escaping, and turning
    /// either a finished tool run or an exception into the fields of a ProcessResult.
    /// </summary>
    public static class FileWorkerHelper
    {
        /// <summary>
        /// Returns a new path in the temporary folder and creates the folder first if it is
        /// missing; the file itself is not created here, because callers write it with
        /// File.WriteAllText. Names look like src_csys_&lt;guid&gt;.prj, so concurrent lookups get
        /// separate files.
        /// </summary>
        public static string GenerateTempProjectionFilePath()
        {
            string tmpFolder = PathHelper.TemporaryFolder;

            if (!Directory.Exists(tmpFolder))
            {
                Directory.CreateDirectory(tmpFolder);
            }

            return Path.Combine(tmpFolder, string.Format("src_csys_{0}.prj", Guid.NewGuid().ToString()));
        }

        public static string GenerateTempSqlFilePath()
        {
            string tmpFolder = PathHelper.TemporaryFolder;

            if (!Directory.Exists(tmpFolder))
            {
                Directory.CreateDirectory(tmpFolder);
            }

            return Path.Combine(tmpFolder, string.Format("sql_{0}.tmp", Guid.NewGuid().ToString()));
        }

        //Escapes a value for use inside a double-quoted command line argument
        public static string EscapeArgument(string value)
        {
            // Null and empty values come back unchanged, so a caller that wraps the result in
            // quotes ends up with an empty quoted argument.
            if (string.IsNullOrEmpty(value))
            {
                return value;
            }

            // First pass: each run of backslashes directly before a quote is doubled, and the
            // quote gets its own backslash. So a\"b becomes a\\\"b, and a lone " becomes \".
            string escaped = Regex.Replace(value, @"(\\*)""", @"$1$1\""");
            // Second pass doubles a trailing run of backslashes, because the caller appends a
            // closing quote that those backslashes would otherwise escape: layer\ becomes layer\\
            // and, inside the quotes, reads back as layer\.
            return Regex.Replace(escaped, @"(\\+)$", @"$1$1");
        }

        /// <summary>
        /// Overload that keeps the "failure:" check on stdout switched on; see the four-argument
        /// form.
        /// </summary>
        public static bool ResultOK(Task<ProcessOutput> result, ProcessResult payload, string args)
        {
            return ResultOK(result, payload, args, false);
        }

        /// <summary>
        /// Decides success from a tool run and records it on payload. Stderr is checked first, and
        /// when it has text the exit code alone decides; ignoreFailureString only matters when
        /// stderr is empty. Example: stderr empty, exit code 1, and stdout containing "Failure:"
        /// gives a "B:" error when the flag is false, but only "ExitCode:1" when it is true.
        /// </summary>
        public static bool ResultOK(Task<ProcessOutput> result, ProcessResult payload, string args, bool ignoreFailureString)
        {
            try
            {
                // Result is read only inside this branch. Faulted is handled below, and any other
                // status, such as Canceled, falls through to the final return false without
                // touching payload.
                if (result.Status == TaskStatus.RanToCompletion)
                {
                    //Exit code = 0 and stdErr has data => no error but info is in stdErr
                    if (!string.IsNullOrEmpty(result.Result.StdErr))
                    {
                        // Exit code 0 with stderr text counts as success, and the stderr text
                        // becomes the user-facing Message.
                        if (result.Result.ExitCode == 0)
                        {
                            payload.Success = true;
                            payload.Message = result.Result.StdErr;
                            return true;
                        }
                        else if (result.Result.ExitCode == 666)
                        {
                            //We may return with a warning
                            payload.Success = true;
                            // Exit code 666 with stderr text is still reported as success, but an
                            // Error named "Warning" carries the stderr text alongside it.
                            payload.Error = new LorledexError();
                            payload.Error.Name = "Warning";
                            payload.Error.Message = result.Result.StdErr;
                            return true;
                        }
                        else //no succes
                        {
                            // Message receives the raw stderr, while Error.Message below receives
                            // the longer text.
                            payload.Success = false;
                            payload.Message = result.Result.StdErr;
                            payload.Error = new LorledexError();
                            payload.Error.Name = "Failed";
                            // The error text lays out the tag, the arguments that were run, the
                            // captured stderr and the exit code, with a blank line between blocks.
                            payload.Error.Message = string.Format("A: {1}{0}{0}{2}{0}{0}{3}{0}{0}ExitCode:{4}", Environment.NewLine, payload.Error.Message, args, result.Result.StdErr, result.Result.ExitCode);
                            return false;
                        }
                    }
                    else
                    {
                        //StdOut contains an error message with 'Failure:'
                        if (!ignoreFailureString && !string.IsNullOrEmpty(result.Result.StdOut) && result.Result.StdOut.ToLower().Contains("failure:"))
                        {
                            // The match is case-insensitive through ToLower, so "Failure:" and
                            // "FAILURE:" both count. The exit code is shown but not consulted, so
                            // even a zero exit code with this text fails.
                            payload.Success = false;
                            payload.Error = new LorledexError();
                            payload.Error.Name = "Failed";
                            payload.Error.Message = string.Format("B: {1}{0}{0}{2}{0}{0}{3}{0}{0}ExitCode:{4}", Environment.NewLine, payload.Error.Message, args, result.Result.StdOut, result.Result.ExitCode);
                            return false;
                        }
                        //Exit code not zero
                        else if (result.Result.ExitCode != 0)
                        {
                            payload.Success = false;
                            payload.Error = new LorledexError();
                            payload.Error.Name = "Failed";
                            // A nonzero exit with no stderr and no matched failure text reports
                            // only the code and leaves payload.Message as it was.
                            payload.Error.Message = string.Format("ExitCode:{0}", result.Result.ExitCode);
                            return false;
                        }
                        //No errors
                        payload.Success = true;
                        // Message is left unchanged, so a success on this path carries no text
                        // from the tool.
                        return true;
                    }
                }
                else if (result.Status == TaskStatus.Faulted)
                {
                    // A faulted task's Exception is an AggregateException, so HandleException
                    // records its inner exceptions; Result is not read on this path, because
                    // reading it would throw.
                    FileWorkerHelper.HandleException(payload, result.Exception, "An error occurred while processing the file:");
                    return false;
                }
            }
            catch (Exception ex)
            {
                // Reached if reading Result or formatting the messages throws; the payload gets
                // the same title as the faulted case.
                FileWorkerHelper.HandleException(payload, ex, "An error occurred while processing the file:");
                return false;
            }
            return false;
        }

        /// <summary>
        /// Marks payload failed and builds Error from ex, with title as the first line. With a null
        /// ex only Success changes, and an Error already on the payload is copied into Message.
        /// </summary>
        public static void HandleException(ProcessResult payload, Exception ex, string title)
        {
            payload.Success = false;

            if (ex != null)
            {
                // Tested before the other types because faulted tasks wrap their exceptions in an
                // AggregateException.
                if (ex is AggregateException)
                {
                    //handle aggregated exceptions
                    (ex as AggregateException).Handle((aexInner) =>
                    {
                        payload.Error = new LorledexError
                        {
                            Message = string.Format("{0}{1}{2}{3}{4}", title, Environment.NewLine, aexInner.Message, Environment.NewLine, aexInner.StackTrace)
                        };
                        return true;
                    });
                }
                else if (ex is TaskCanceledException)
                {
                    // Cancellation gets a fixed text with no exception message or stack trace;
                    // title plus a newline is passed as the single format argument.
                    payload.Error = new LorledexError
                    {
                        Message = string.Format("{0}The task was cancelled by the user", title + Environment.NewLine)
                    };
                }
                else if (ex is IOException)
                {
                    // IO errors show only the exception message under the title, without a stack
                    // trace.
                    payload.Error = new LorledexError
                    {
                        Message = string.Format("{0}{1}", title + Environment.NewLine, ex.Message)
                    };
                }
                else
                {
                    // Any other exception gives the title, message and stack trace on separate
                    // lines.
                    payload.Error = new LorledexError
                    {
                        Message = string.Format("{0}{1}{2}{3}{4}", title, Environment.NewLine, ex.Message, Environment.NewLine, ex.StackTrace)
                    };
                }
            }

            if (payload.Error != null)
            {
                // Keeps Message in step with Error.Message, so callers that read only Message see
                // the same text.
                payload.Message = payload.Error.Message;
            }
        }

    }

    /// <summary>
    /// Also serves as IGeoJSONFileImportService: that service's calls are the GeoJSON steps below.
    /// </summary>
    public class GeoJsonFileWorker : IGeoJsonFileWorker, IGeoJSONFileImportService
    {
        /// <summary>
        /// Forwards unchanged to SaveFile, which holds the export logic.
        /// </summary>
        public Task<GDALTransformResult> SaveAsGeoJSONFile(string sourceGeoJsonFilePath, string destinationGeoJSONFilePath, Field[] orderedFields, FieldTransformationOptions[] transformOptions)
        {
            return SaveFile(sourceGeoJsonFilePath, destinationGeoJSONFilePath, orderedFields, transformOptions);
        }

        public async Task<ImportResult?> GetFields(string geoJSONFilePath)
        {
            // Copies the outcome of GetFileColumns into an ImportResult. A parsed feature
            // collection is passed on with Success false when a later step, such as the coordinate
            // transform, fails.
            var info = await GetFileColumns(geoJSONFilePath);
            return new ImportResult { Success = info.Success, Message = info.Message, ImportedFeatureCollection = info.FeatureCollection };
        }

        /// <summary>
        /// Converts into a new file in the temporary folder, named in FeatureCollectionJsonFile.
        /// </summary>
        public async Task<ImportResult> ConvertToGeoJSON(string geoJSONFilePath)
        {
            // CreateDirectory does nothing when the folder exists, so it can run on every call.
            // FeatureCollectionJsonFile is set to the output path whether or not the conversion
            // succeeded.
            Directory.CreateDirectory(PathHelper.TemporaryFolder);
            string outFile = Path.Combine(PathHelper.TemporaryFolder, string.Format("geojson_{0}.json", Guid.NewGuid().ToString()));
            var result = await ConvertToGeoJSON(geoJSONFilePath, outFile);
            return new ImportResult { Success = result.Success, Message = result.Message, FeatureCollectionJsonFile = outFile };
        }

        public async Task<GetFileInformationResult> GetFileColumns(string geoJSONFilePath)
        {
            GetFileInformationResult payload = new GetFileInformationResult();

            // ogrinfo with -ro opens the file read-only and -so prints only a summary; without a
            // layer name the output lists the layers, and the layer name is taken from that
            // listing.
            string processArgs4InfoLayerName = "-ro -so \"" + geoJSONFilePath + "\"";

            // The tool starts here, before the try, so only the await and what follows are covered
            // by the catch.
            Task<ProcessOutput> result = ProcessWorker.ExecuteProcess(AppPaths.OGRInfoExe, processArgs4InfoLayerName, 2000000);

            try
            {
                await Task.WhenAll(new[] { result });
                // ogrinfo runs pass ignoreFailureString as true, so "failure:" text in their
                // stdout does not fail the step by itself; stderr and the exit code still do.
                if (FileWorkerHelper.ResultOK(result, payload, processArgs4InfoLayerName, true))
                {
                    string stdOut4InfoLayerName = result.Result.StdOut;
                    // The layer name parsed from the listing is trimmed before it goes into the
                    // next argument string.
                    string layerName = GDALWorker.ParseLayerName(stdOut4InfoLayerName).Trim();

                    // The second run names that layer, escaped for its place inside quotes, so
                    // ogrinfo prints that layer's summary for ParseOgrInfo.
                    string processArgs4Info = "-ro -so \"" + geoJSONFilePath + "\" \"" + FileWorkerHelper.EscapeArgument(layerName) + "\"";

                    result = ProcessWorker.ExecuteProcess(AppPaths.OGRInfoExe, processArgs4Info, 2000000);

                    await Task.WhenAll(new[] { result });
                    if (FileWorkerHelper.ResultOK(result, payload, processArgs4Info, true))
                    {
                        string stdOut = result.Result.StdOut;
                        // The feature collection supplies CoordSys and the XMin, YMin, XMax, YMax
                        // values used in the next step.
                        payload.FeatureCollection = GDALWorker.ParseOgrInfo(stdOut);

                        string projFilePath = FileWorkerHelper.GenerateTempProjectionFilePath();
                        // -s_srs then names this file instead of carrying the definition text in
                        // the argument string.
                        File.WriteAllText(projFilePath, payload.FeatureCollection.CoordSys);

                        string processArgsCoords = string.Format("-s_srs \"{0}\" -t_srs EPSG:4326", projFilePath);
                        // Two input lines, one per corner, as "x y" with InvariantCulture so the
                        // decimal separator is a dot. For example, XMin 1000.5 and YMin 2000 give
                        // "1000.5 2000", even under a culture that would write 1000,5.
                        string[] coordinates = new string[] { payload.FeatureCollection.XMin.ToString(CultureInfo.InvariantCulture) + " " + payload.FeatureCollection.YMin.ToString(CultureInfo.InvariantCulture), payload.FeatureCollection.XMax.ToString(CultureInfo.InvariantCulture) + " " + payload.FeatureCollection.YMax.ToString(CultureInfo.InvariantCulture) };

                        // This overload also takes the coordinate lines, and -t_srs EPSG:4326 sets
                        // the target system for the two corners.
                        result = ProcessWorker.ExecuteProcess(AppPaths.GDALTransformExe, processArgsCoords, coordinates, 2000000);
                        try
                        {
                            await Task.WhenAll(new[] { result });
                        }
                        finally
                        {
                            // Awaited in finally, so the .prj file is removed even when the
                            // transform throws; the exception then continues to the outer catch.
                            await FileHelper.Delete(projFilePath);
                        }

                        // The transform uses the three-argument overload, so "failure:" text in
                        // its stdout does fail this step.
                        if (FileWorkerHelper.ResultOK(result, payload, processArgsCoords))
                        {
                            string resultTransform = result.Result.StdOut;
                            // The transformed output is parsed back into the same feature
                            // collection that payload carries.
                            GDALWorker.parseCoordinates(payload.FeatureCollection, resultTransform);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Exceptions from the tool runs, the file write or the parsers end up here, and
                // payload keeps whatever fields were set before the throw.
                FileWorkerHelper.HandleException(payload, ex, "An error occurred while processing the GeoJSON file:");
            }


            return payload;
        }

        /// <summary>
        /// Runs ogr2ogr with the destination named before the source, as ogr2ogr expects, and
        /// reports only through the returned payload.
        /// </summary>
        public async Task<ProcessResult> ConvertToGeoJSON(string geoJSONFilePath, string outFile)
        {
            string driver = "GeoJSON";

            // -where "OGR_GEOMETRY IS NOT NULL" drops features without geometry and -skipfailures
            // continues past features that fail. -dim XY drops Z and M values, -t_srs reprojects
            // to EPSG:4326, and -lco WRITE_BBOX=YES is passed as a layer creation option. No layer
            // is named, so ogr2ogr reads every layer of the source.
            string processArgs = string.Format("-where \"OGR_GEOMETRY IS NOT NULL\" -skipfailures -f \"{0}\" -dim XY -t_srs EPSG:4326 -lco WRITE_BBOX=YES \"{1}\" \"{2}\"", driver, outFile, geoJSONFilePath);
            ProcessResult payload = new ProcessResult();

            try
            {
                Task<ProcessOutput> result = ProcessWorker.ExecuteProcess(AppPaths.OGR2OGRExe, processArgs, 2000000);
                await Task.WhenAll(new[] { result });
                // The bool result is not kept; the outcome is read from payload.
                FileWorkerHelper.ResultOK(result, payload, processArgs);
            }
            catch (Exception ex)
            {
                FileWorkerHelper.HandleException(payload, ex, "An error occurred while converting the GeoJSON file to GeoJSON");
            }

            return payload;
        }

        /// <summary>
        /// Writes the source GeoJSON out as GeoJSON; when orderedFields is given, the data passes
        /// through a generated SQL query built from the fields and their transformation options.
        /// </summary>
        public async Task<GDALTransformResult> SaveFile(string sourceGeoJsonFilePath, string destinationGeoJSONFilePath, Field[] orderedFields, FieldTransformationOptions[] transformOptions)
        {
            await AppPathWorker.PrepareForExport(destinationGeoJSONFilePath);

            string format = "GeoJSON";
            await FileHelper.AwaitFile(sourceGeoJsonFilePath);


            // A path is generated on every call, but the file is written only when orderedFields
            // is not null; otherwise the plain argument string without -sql is used.
            string tempSqlFilePath = FileWorkerHelper.GenerateTempSqlFilePath();
            string processArgs = string.Format("-skipfailures -f \"{0}\" \"{1}\" \"{2}\"", format, destinationGeoJSONFilePath, sourceGeoJsonFilePath);
            if (orderedFields != null)
            {
                // -sql @file makes ogr2ogr read the query from the temporary file instead of the
                // argument string.
                processArgs = string.Format("-skipfailures -f \"{0}\" -sql @\"{1}\" \"{2}\" \"{3}\"", format, tempSqlFilePath, destinationGeoJSONFilePath, sourceGeoJsonFilePath);
                // The query is built with the source file name without extension, so
                // /data/roads.json passes roads.
                File.WriteAllText(tempSqlFilePath, GDALWorker.GetGDALSQL(orderedFields, transformOptions, Path.GetFileNameWithoutExtension(sourceGeoJsonFilePath)));
            }

            Task<ProcessOutput> result = ProcessWorker.ExecuteProcess(AppPaths.OGR2OGRExe, processArgs, 2000000);
            GDALTransformResult payload = new GDALTransformResult();

            try
            {
                await Task.WhenAll(new[] { result });
                // As in the conversion, only payload carries the outcome.
                FileWorkerHelper.ResultOK(result, payload, processArgs);
            }
            catch (Exception ex)
            {
                FileWorkerHelper.HandleException(payload, ex, "An error occurred while creating the GeoJSON file");
            }
            finally
            {
                // The SQL file is removed on success and on failure.
                await FileHelper.Delete(tempSqlFilePath);
            }

            return payload;
        }
    }

    public class GeoPackageFileWorker : IGeoPackageFileWorker
    {
        /// <summary>
        /// One ogrinfo summary run without a layer name; ParseLayerNames turns the listing into
        /// payload.Layers, from which a caller can pick the layerName taken by GetFileColumns and
        /// ConvertToGeoJSON.
        /// </summary>
        public async Task<GetFileInformationResult> GetFileLayers(string geoPackageFilePath)
        {
            GetFileInformationResult payload = new GetFileInformationResult();

            string processArgs4Info = "-ro -so \"" + geoPackageFilePath + "\"";

            Task<ProcessOutput> result = ProcessWorker.ExecuteProcess(AppPaths.OGRInfoExe, processArgs4Info, 2000000);

            try
            {
                await Task.WhenAll(new[] { result });
                if (FileWorkerHelper.ResultOK(result, payload, processArgs4Info, true))
                {
                    string stdOut4InfoLayers = result.Result.StdOut;
                    payload.Layers = GDALWorker.ParseLayerNames(stdOut4InfoLayers);
                }
            }
            catch (Exception ex)
            {
                FileWorkerHelper.HandleException(payload, ex, "An error occurred while processing the GeoPackage file:");
            }

            return payload;
        }

        /// <summary>
        /// Follows the GeoJSON column lookup, except that the caller supplies the layer name, so
        /// there is one ogrinfo run before the transform instead of two.
        /// </summary>
        public async Task<GetFileInformationResult> GetFileColumns(string geoPackageFilePath, string layerName)
        {
            GetFileInformationResult payload = new GetFileInformationResult();

            string processArgs4Info = "-ro -so \"" + geoPackageFilePath + "\" \"" + FileWorkerHelper.EscapeArgument(layerName) + "\"";

            Task<ProcessOutput> result = ProcessWorker.ExecuteProcess(AppPaths.OGRInfoExe, processArgs4Info, 2000000);

            try
            {
                await Task.WhenAll(new[] { result });
                if (FileWorkerHelper.ResultOK(result, payload, processArgs4Info, true))
                {
                    string stdOut = result.Result.StdOut;
                    payload.FeatureCollection = GDALWorker.ParseOgrInfo(stdOut);

                    string projFilePath = FileWorkerHelper.GenerateTempProjectionFilePath();
                    File.WriteAllText(projFilePath, payload.FeatureCollection.CoordSys);

                    string processArgsCoords = string.Format("-s_srs \"{0}\" -t_srs EPSG:4326", projFilePath);
                    string[] coordinates = new string[] { payload.FeatureCollection.XMin.ToString(CultureInfo.InvariantCulture) + " " + payload.FeatureCollection.YMin.ToString(CultureInfo.InvariantCulture), payload.FeatureCollection.XMax.ToString(CultureInfo.InvariantCulture) + " " + payload.FeatureCollection.YMax.ToString(CultureInfo.InvariantCulture) };

                    result = ProcessWorker.ExecuteProcess(AppPaths.GDALTransformExe, processArgsCoords, coordinates, 2000000);

                    try
                    {
                        await Task.WhenAll(new[] { result });
                    }
                    finally
                    {
                        await FileHelper.Delete(projFilePath);
                    }

                    if (FileWorkerHelper.ResultOK(result, payload, processArgsCoords))
                    {
                        string resultTransform = result.Result.StdOut;
                        GDALWorker.parseCoordinates(payload.FeatureCollection, resultTransform);
                    }
                }
                else
                {
                    string stdOut = result.Result.StdOut;
                    // Runs when ResultOK failed the ogrinfo step. Because "failure:" was ignored
                    // there, stdout is searched for it again, and the text from that marker to the
                    // end replaces both messages; for example "ERROR 1: x FAILURE: no such layer"
                    // yields "FAILURE: no such layer".
                    if (!string.IsNullOrEmpty(stdOut) && stdOut.ToLower().Contains("failure:"))
                    {
                        string msg = stdOut.Substring(stdOut.ToLower().IndexOf("failure:"));
                        payload.Message = msg;
                        payload.Error.Message = msg;
                    }
                }
            }
            catch (Exception ex)
            {
                FileWorkerHelper.HandleException(payload, ex, "An error occurred while processing the GeoPackage file:");
            }

            return payload;
        }

        /// <summary>
        /// Unlike the GeoJSON conversion there is no -where filter and no -dim XY, and the escaped
        /// layer name as the last argument limits ogr2ogr to that layer.
        /// </summary>
        public async Task<ProcessResult> ConvertToGeoJSON(string geoPackageFilePath, string outFile, string layerName)
        {
            string driver = "GeoJSON";

            string processArgs = string.Format("-skipfailures -f \"{0}\" -t_srs EPSG:4326 -lco WRITE_BBOX=YES \"{1}\" \"{2}\" \"{3}\"", driver, outFile, geoPackageFilePath, FileWorkerHelper.EscapeArgument(layerName));
            ProcessResult payload = new ProcessResult();

            try
            {
                Task<ProcessOutput> result = ProcessWorker.ExecuteProcess(AppPaths.OGR2OGRExe, processArgs, 2000000);
                await Task.WhenAll(new[] { result });
                FileWorkerHelper.ResultOK(result, payload, processArgs);
            }
            catch (Exception ex)
            {
                FileWorkerHelper.HandleException(payload, ex, "An error occurred while converting the GeoPackage file to GeoJSON");
            }

            return payload;
        }

        /// <summary>
        /// Same export steps as the GeoJSON SaveFile, but with the GPKG output driver.
        /// </summary>
        public async Task<GDALTransformResult> SaveFile(string sourceGeoJsonFilePath, string destinationGeoPackageFilePath, Field[] orderedFields, FieldTransformationOptions[] transformOptions)
        {

            await AppPathWorker.PrepareForExport(destinationGeoPackageFilePath);

            string format = "GPKG";
            await FileHelper.AwaitFile(sourceGeoJsonFilePath);

            string tempSqlFilePath = FileWorkerHelper.GenerateTempSqlFilePath();

            string processArgs = string.Format("-skipfailures -f \"{0}\" \"{1}\" \"{2}\"", format, destinationGeoPackageFilePath, sourceGeoJsonFilePath);
            if (orderedFields != null)
            {
                processArgs = string.Format("-skipfailures -f \"{0}\" -sql @\"{1}\" \"{2}\" \"{3}\"", format, tempSqlFilePath, destinationGeoPackageFilePath, sourceGeoJsonFilePath);
                File.WriteAllText(tempSqlFilePath, GDALWorker.GetGDALSQL(orderedFields, transformOptions, Path.GetFileNameWithoutExtension(sourceGeoJsonFilePath)));
            }

            Task<ProcessOutput> result = ProcessWorker.ExecuteProcess(AppPaths.OGR2OGRExe, processArgs, 2000000);
            GDALTransformResult payload = new GDALTransformResult();

            try
            {
                await Task.WhenAll(new[] { result });
                FileWorkerHelper.ResultOK(result, payload, processArgs);

            }
            catch (Exception ex)
            {
                FileWorkerHelper.HandleException(payload, ex, "An error occurred while creating the GeoPackage file");
            }
            finally
            {
                // Runs on every call, including calls where orderedFields was null and nothing was
                // written to the path.
                await FileHelper.Delete(tempSqlFilePath);
            }

            return payload;
        }
    }

    public class KmlFileWorker : IKmlFileWorker
    {
        /// <summary>
        /// Same single ogrinfo listing as the GeoPackage version; only the error title differs.
        /// </summary>
        public async Task<GetFileInformationResult> GetFileLayers(string kmlFilePath)
        {
            GetFileInformationResult payload = new GetFileInformationResult();

            string processArgs4Info = "-ro -so \"" + kmlFilePath + "\"";

            Task<ProcessOutput> result = ProcessWorker.ExecuteProcess(AppPaths.OGRInfoExe, processArgs4Info, 2000000);

            try
            {
                await Task.WhenAll(new[] { result });
                if (FileWorkerHelper.ResultOK(result, payload, processArgs4Info, true))
                {
                    string stdOut4InfoLayers = result.Result.StdOut;
                    payload.Layers = GDALWorker.ParseLayerNames(stdOut4InfoLayers);
                }
            }
            catch (Exception ex)
            {
                FileWorkerHelper.HandleException(payload, ex, "An error occurred while processing the KML file:");
            }

            return payload;
        }

        public async Task<GetFileInformationResult> GetFileColumns(string kmlFilePath, string layerName)
        {
            GetFileInformationResult payload = new GetFileInformationResult();

            // Besides the escaped layer name, passes the open option -oo AUTODETECT_TYPE=YES,
            // which the GeoPackage column lookup does not pass.
            string processArgs4Info = "-ro -so \"" + kmlFilePath + "\" \"" + FileWorkerHelper.EscapeArgument(layerName) + $"\" -oo AUTODETECT_TYPE=YES";

            Task<ProcessOutput> result = ProcessWorker.ExecuteProcess(AppPaths.OGRInfoExe, processArgs4Info, 2000000);

            try
            {
                await Task.WhenAll(new[] { result });
                if (FileWorkerHelper.ResultOK(result, payload, processArgs4Info, true))
                {
                    string stdOut = result.Result.StdOut;
                    payload.FeatureCollection = GDALWorker.ParseOgrInfo(stdOut);

                    string projFilePath = FileWorkerHelper.GenerateTempProjectionFilePath();
                    File.WriteAllText(projFilePath, payload.FeatureCollection.CoordSys);

                    string processArgsCoords = string.Format("-s_srs \"{0}\" -t_srs EPSG:4326", projFilePath);
                    string[] coordinates = new string[] { payload.FeatureCollection.XMin.ToString(CultureInfo.InvariantCulture) + " " + payload.FeatureCollection.YMin.ToString(CultureInfo.InvariantCulture), payload.FeatureCollection.XMax.ToString(CultureInfo.InvariantCulture) + " " + payload.FeatureCollection.YMax.ToString(CultureInfo.InvariantCulture) };

                    result = ProcessWorker.ExecuteProcess(AppPaths.GDALTransformExe, processArgsCoords, coordinates, 2000000);

                    try
                    {
                        await Task.WhenAll(new[] { result });
                    }
                    finally
                    {
                        await FileHelper.Delete(projFilePath);
                    }

                    if (FileWorkerHelper.ResultOK(result, payload, processArgsCoords))
                    {
                        string resultTransform = result.Result.StdOut;
                        GDALWorker.parseCoordinates(payload.FeatureCollection, resultTransform);
                    }
                }
                else
                {
                    // Same "failure:" extraction as in the GeoPackage column lookup: text from the
                    // marker to the end replaces Message and Error.Message.
                    string stdOut = result.Result.StdOut;
                    if (!string.IsNullOrEmpty(stdOut) && stdOut.ToLower().Contains("failure:"))
                    {
                        string msg = stdOut.Substring(stdOut.ToLower().IndexOf("failure:"));
                        payload.Message = msg;
                        payload.Error.Message = msg;
                    }
                }
            }
            catch (Exception ex)
            {
                FileWorkerHelper.HandleException(payload, ex, "An error occurred while processing the KML file:");
            }

            return payload;
        }

        public async Task<List<Tuple<string, string>>> FindDateFields(string kmlFilePath)
        {
            // The lambda returns a new empty list, so the result is an empty list for any path
            // passed in.
            Task<List<Tuple<string, string>>> result = new Task<List<Tuple<string, string>>>(() =>
            {
                return new List<Tuple<string, string>>();
            });

            // A task built with the Task constructor is not scheduled until Start is called, so
            // without this call the await below would never complete.
            result.Start();
            await Task.WhenAll(new[] { result });

            return result.Result;
        }

        public async Task<ProcessResult> ConvertToGeoJSON(string kmlFilePath, string outFile, string layerName)
        {
            string driver = "GeoJSON";

            // Uses the same -where filter as the GeoJSON conversion, without -dim XY, and is
            // limited to the named layer.
            string processArgs = string.Format("-where \"OGR_GEOMETRY IS NOT NULL\" -skipfailures -f \"{0}\" -t_srs EPSG:4326 -lco WRITE_BBOX=YES \"{1}\" \"{2}\" \"{3}\"", driver, outFile, kmlFilePath, FileWorkerHelper.EscapeArgument(layerName));
            ProcessResult payload = new ProcessResult();

            try
            {
                Task<ProcessOutput> result = ProcessWorker.ExecuteProcess(AppPaths.OGR2OGRExe, processArgs, 2000000);
                await Task.WhenAll(new[] { result });
                FileWorkerHelper.ResultOK(result, payload, processArgs);
            }
            catch (Exception ex)
            {
                FileWorkerHelper.HandleException(payload, ex, "An error occurred while converting the KML file to GeoJSON");
            }

            return payload;
        }

        public async Task<GDALTransformResult> SaveFile(string sourceGeoJsonFilePath, string destinationKMLFilePath, Field[] orderedFields, FieldTransformationOptions[] transformOptions)
        {

            await AppPathWorker.PrepareForExport(destinationKMLFilePath);

            string format = "KML";
            await FileHelper.AwaitFile(sourceGeoJsonFilePath);

            string tempSqlFilePath = FileWorkerHelper.GenerateTempSqlFilePath();

            // -lco GEOMETRY=AS_XY follows the data sources in both argument forms, so it is passed
            // with or without a query.
            string processArgs = string.Format("-skipfailures -f \"{0}\" \"{1}\" \"{2}\" -lco GEOMETRY=AS_XY", format, destinationKMLFilePath, sourceGeoJsonFilePath);
            if (orderedFields != null)
            {
                processArgs = string.Format("-skipfailures -f \"{0}\" -sql @\"{1}\" \"{2}\" \"{3}\" -lco GEOMETRY=AS_XY", format, tempSqlFilePath, destinationKMLFilePath, sourceGeoJsonFilePath);
                File.WriteAllText(tempSqlFilePath, GDALWorker.GetGDALSQL(orderedFields, transformOptions, Path.GetFileNameWithoutExtension(sourceGeoJsonFilePath)));
            }

            Task<ProcessOutput> result = ProcessWorker.ExecuteProcess(AppPaths.OGR2OGRExe, processArgs, 2000000);
            GDALTransformResult payload = new GDALTransformResult();

            try
            {
                await Task.WhenAll(new[] { result });
                FileWorkerHelper.ResultOK(result, payload, processArgs);

            }
            catch (Exception ex)
            {
                FileWorkerHelper.HandleException(payload, ex, "An error occurred while creating the KML file");
            }
            finally
            {
                // Deleted on every call, whether or not a query was written to the path.
                await FileHelper.Delete(tempSqlFilePath);
            }

            return payload;
        }
    }
}
