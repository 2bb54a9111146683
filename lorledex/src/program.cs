/*
 * Command-line entry point that runs one import or export of a data file against a remote
 * environment and returns a process exit code. Arguments are parsed once to detect an options-file
 * verb; if present, the file's text replaces the arguments and is parsed again. Option text is
 * then checked and turned into settings values. A generic host is built whose container holds
 * those settings, the file workers and the data services. The environment is validated and the
 * importer or exporter that matches the parsed verb is run. The static logger is set first in Main
 * and is shared by Main, Import and Export.
 */
using System;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Console;

using CommandLine;
using CommandLine.Text;
using System.Diagnostics;
using System.Collections.Generic;

using lorledex.api;
using lorledex.api.Entities;
using lorledex.entities;
using lorledex.entities.Attributes;
using lorledex.entities.Enums;
using lorledex.helper;
using lorledex.CommandLineHelper;
using lorledex.Workers;
using lorledex.Workers.Export;
using lorledex.Workers.Import;
using lorledex.api.Enums;
using lorledex.interfaces;
using lorledex.inout;
using lorledex.inout.FileWorkers;
using lorledex.inout.Interfaces;
using lorledex.IntegrityRules;
using lorledex.api.Repositories;

namespace lorledex;

internal class Program
{
    /// <summary>
    /// Assigned in Main before any other use; Import and Export depend on Main having set it first.
    /// </summary>
    private static ILogger<Program> _logger;

    /// <summary>
    /// Read once from the executing assembly and used only for the startup log line's name and
    /// version.
    /// </summary>
    static AssemblyName app = Assembly.GetExecutingAssembly().GetName();

    /// <summary>
    /// Returns 1 on parse failures, rejected options and exceptions caught around the run;
    /// otherwise it returns the value mapped from the verb's Import or Export call, or 0 when no
    /// environment comes back.
    /// </summary>
    public static async Task<int> Main(string[] args)
    {
        // Starts as Production and changes only when the parsed options carry the beta flag. The
        // singleton factory for ILorledexDomain captures this local.
        var deploymentType = LorledexDeployment.Production;

        // Gives Main a logger before the host exists. It is configured with the same formatter
        // options as the host's logging, so lines written before and after host startup look
        // alike. The using disposes it when Main returns.
        using var loggerFactory = LoggerFactory.Create(builder => builder.AddCustomFormatter(options =>
        {
            options.IncludeScopes = true;
            options.SingleLine = true;
            options.TimestampFormat = "HH:mm:ss ";
        }));

        _logger = loggerFactory.CreateLogger<Program>();

        // Starts as the real arguments and is replaced by the options file's content when that
        // verb is used. The host builder still receives the original args.
        var cliArgs = args;

        // First pass over the arguments. HelpWriter is null so the library prints nothing itself
        // and all help goes through DisplayHelp. The main purpose of this pass is to see whether
        // the options-file verb was given.
        var preParserResult = new Parser(c => c.HelpWriter = null).ParseArguments<
                                KpkExportOptions, KpkImportOptions,
                                CsvExportOptions, CsvImportOptions,
                                TabExportOptions, TabImportOptions,
                                ShapeExportOptions, ShapeImportOptions,
                                KmlExportOptions, KmlImportOptions,
                                GeoJsonExportOptions, GeoJsonImportOptions,
                                GeoPackageExportOptions, GeoPackageImportOptions,
                                OptionsFileCommandLineOptions
                                >(cliArgs);

        // Printing help here does not stop Main. The error check further down is what returns 1
        // for a failed parse.
        preParserResult.WithNotParsed(errs =>
        {
            DisplayHelp(preParserResult, errs);
        });

        var wasOptions = false;
        if (preParserResult.Value is OptionsFileCommandLineOptions)
        {
            var optionsFile = preParserResult.Value as OptionsFileCommandLineOptions;
            // A missing options file prints usage only, because this result parsed without errors,
            // and ends with exit code 1.
            if (!File.Exists(optionsFile.OptionsFile))
            {
                DisplayHelp(preParserResult, null);
                _logger.LogCritical($"Option --optionsfile {optionsFile.OptionsFile} specified. File doesn't exist.");
                return 1;
            }
            // The whole file text becomes the new argument array, so the file must hold a full
            // command line, verb included.
            cliArgs = CommandLineStringSplitter.SplitCommandLine(File.ReadAllText(optionsFile.OptionsFile)).ToArray();
            wasOptions = true;
        }

        // Null or empty errors means the first pass parsed; anything else falls through to the
        // final return 1.
        if (preParserResult.Errors is null || !preParserResult.Errors.Any())
        {
            // Second pass on the possibly replaced arguments. It uses the same verb list, so an
            // options file that names the options verb again still parses; that case is caught
            // just below.
            var parserResult = new Parser(c => c.HelpWriter = null).ParseArguments<
                                    KpkExportOptions, KpkImportOptions,
                                    CsvExportOptions, CsvImportOptions,
                                    TabExportOptions, TabImportOptions,
                                    ShapeExportOptions, ShapeImportOptions,
                                    KmlExportOptions, KmlImportOptions,
                                    GeoJsonExportOptions, GeoJsonImportOptions,
                                    GeoPackageExportOptions, GeoPackageImportOptions,
                                    OptionsFileCommandLineOptions
                                    >(cliArgs);

            parserResult.WithNotParsed(errs =>
            {
                if (wasOptions)
                {
                    // Passes the file name so the help text tells the user that the errors came
                    // from the loaded options file, not the typed command.
                    DisplayHelp(parserResult, errs, wasOptions, (preParserResult.Value as OptionsFileCommandLineOptions).OptionsFile);
                }
                else
                {
                    DisplayHelp(parserResult, errs);
                }
            });

            if (parserResult.Errors is null || !parserResult.Errors.Any())
            {
                // The cast yields null when the parsed value is not a BaseCommandLineOptions. That
                // null is reported as the options file naming its own verb.
                var options = parserResult.Value as BaseCommandLineOptions;
                if (options == null)
                {
                    DisplayHelp(parserResult, null);
                    _logger.LogCritical($"Option --optionsfile {(preParserResult.Value as OptionsFileCommandLineOptions).OptionsFile} specified. The file names the options verb again.");
                    return 1;
                }

                if (options.Beta)
                {
                    // The beta flag only switches the deployment to Beta. It is passed to
                    // LorledexDomain when that singleton is built.
                    deploymentType = LorledexDeployment.Beta;
                }

                // These values are copied into locals so the Configure callbacks registered on the
                // host capture them.
                var apiKey = options.ApiKey;
                var envId = options.Environment;
                var file = options.File;
                var proxy = new ProxyDetails
                {
                    Host = options.ProxyHost,
                    Port = options.ProxyPort,
                    Username = options.ProxyUsername,
                    Password = options.ProxyPassword
                };

                ExportListAliasEnum exportListAliasEnum = ExportListAliasEnum.None;
                try
                {
                    // Non-export verbs and an empty list value both give None. Otherwise the text
                    // must match a ListValueAttribute value on ExportListAliasEnum. Any exception
                    // from that lookup is reported as an invalid -l option and exits with 1.
                    exportListAliasEnum = options is IFileExportOptions && !string.IsNullOrEmpty((options as IFileExportOptions).ListValue) ? (options as IFileExportOptions).ListValue.GetEnumFromAttributeValue<ExportListAliasEnum, ListValueAttribute>() : ExportListAliasEnum.None;
                }
                catch (Exception)
                {
                    DisplayHelp(parserResult, null);
                    _logger.LogCritical($"Option -l, --listvalue is invalid.");
                    return 1;
                }

                ImportAction typeOfImport = ImportAction.New;
                try
                {
                    // With no action given, the import defaults to New. The text is matched
                    // against DescriptionAttribute values.
                    typeOfImport = options is IFileImportOptions && !string.IsNullOrEmpty((options as IFileImportOptions).TypeOfImport) ? (options as IFileImportOptions).TypeOfImport.GetEnumFromAttributeValue<ImportAction, DescriptionAttribute>() : ImportAction.New;
                }
                catch (Exception)
                {
                    DisplayHelp(parserResult, null);
                    _logger.LogCritical($"Option --action is invalid.");
                    return 1;
                }

                // Null for verbs that are not imports; only the Update action checks it.
                var fieldsToUpdate = options is IFileImportOptions ? (options as IFileImportOptions).FieldsToUpdate : null;
                if (typeOfImport == ImportAction.Update)
                {
                    // Null and empty are both rejected, so an Update import always carries at
                    // least one field name.
                    if (fieldsToUpdate == null || fieldsToUpdate.Count() == 0)
                    {
                        DisplayHelp(parserResult, null);
                        _logger.LogCritical($"Option --fields is required when --action update_nominated.");
                        return 1;
                    }
                }

                _logger.LogInformation($"{app.Name} v{app.Version} started.");

                if (wasOptions)
                {
                    _logger.LogInformation($"Loading CLI options from options file {(preParserResult.Value as OptionsFileCommandLineOptions).OptionsFile}");
                }

                var excludeLogFile = options.ExcludeLogFile;
                string logFolder = null;

                // The log folder is chosen in three steps: an explicit --logFolder, else the
                // folder of --file, else the current directory. For example, file "data/in.csv"
                // gives "data". File "in.csv" gives an empty directory name, so the current
                // directory is used.
                if (!excludeLogFile)
                {
                    logFolder = string.IsNullOrEmpty(options.LogFolder) ? Path.GetDirectoryName(file) : options.LogFolder;
                    if (string.IsNullOrEmpty(logFolder))
                    {
                        logFolder = Directory.GetCurrentDirectory();
                    }
                    // The folder is never created here; a missing one ends the run with exit code
                    // 1.
                    if (!Directory.Exists(logFolder))
                    {
                        DisplayHelp(parserResult, null);
                        _logger.LogCritical($"Option --logFolder {logFolder} specified. Folder doesn't exist.");
                        return 1;
                    }
                    _logger.LogInformation($"Log folder: {logFolder}");
                }
                else
                {
                    // With log files excluded, logFolder stays null, and that null is what
                    // LorledexSettings receives.
                    _logger.LogWarning($"No log files will be generated");
                }

                if (deploymentType == LorledexDeployment.Beta)
                {
                    _logger.LogInformation("***BETA***");
                }

                // Created before the host is built and removed after the run. The catch blocks
                // around the run absorb every exception, so cleanup is reached whether the run
                // succeeds or throws.
                string tempFolder = await PathHelper.InitTemporaryFolderAsync();

                // ClearProviders drops the host's default logging providers, leaving only the
                // custom formatter. The Configure callbacks below run when each settings object is
                // first resolved and read the locals captured above.
                var host = Host.CreateDefaultBuilder(args)
                                .ConfigureLogging(builder => builder.ClearProviders().AddCustomFormatter(options =>
                                {
                                    options.IncludeScopes = true;
                                    options.SingleLine = true;
                                    options.TimestampFormat = "HH:mm:ss ";
                                }))
                                .ConfigureServices((c, services) =>
                                {
                                    // Shared by every verb: credentials, environment, target file,
                                    // proxy and the log folder decision made earlier.
                                    services.Configure<LorledexSettings>(o =>
                                    {
                                        o.ApiKey = apiKey;
                                        o.Environment = envId;
                                        o.File = file;
                                        o.Proxy = proxy;
                                        o.ExcludeLogFile = excludeLogFile;
                                        o.LogFolder = logFolder;
                                    });

                                    services.Configure<KpkSettings>(o =>
                                    {
                                        // The KPK values are filled only for the KPK export verb.
                                        // Every other verb gets null lists and IncludeData false.
                                        o.Datasets = options is KpkExportOptions ? (options as KpkExportOptions).Datasets : null;
                                        o.Projects = options is KpkExportOptions ? (options as KpkExportOptions).Projects : null;
                                        o.IncludeData = options is KpkExportOptions ? (options as KpkExportOptions).IncludeData : false;
                                    });

                                    services.Configure<FileExportSettings>(o =>
                                    {
                                        o.Dataset = options is IFileExportOptions ? (options as IFileExportOptions).Dataset : null;
                                        o.Fields = options is IFileExportOptions ? (options as IFileExportOptions).Fields : null;
                                        o.Photos = options is IFileExportOptions ? (options as IFileExportOptions).Photos : false;
                                        o.Documents = options is IFileExportOptions ? (options as IFileExportOptions).Documents : false;
                                        o.ExcludePhotoFooter = options is IFileExportOptions ? (options as IFileExportOptions).ExcludePhotoFooter : false;
                                        // Takes the enum resolved and checked earlier rather than
                                        // the raw text, so an invalid list value never reaches the
                                        // container.
                                        o.ListValue = exportListAliasEnum;
                                        o.ExcludeSysFields = options is IFileExportOptions ? (options as IFileExportOptions).ExcludeSysFields : false;
                                        o.History = options is IFileExportOptions ? (options as IFileExportOptions).History : false;
                                    });

                                    services.Configure<FileImportSettings>(o =>
                                    {
                                        o.TypeOfImport = typeOfImport;
                                        o.Dataset = options is IFileImportOptions ? (options as IFileImportOptions).Dataset : null;
                                        o.ParentDataset = options is IFileImportOptions ? (options as IFileImportOptions).ParentDataset : null;
                                        // Longitude and latitude field names come only from the
                                        // CSV import verb; other imports leave them null.
                                        o.LongitudeFieldName = options is CsvImportOptions ? (options as CsvImportOptions).LongitudeFieldName : null;
                                        o.LatitudeFieldName = options is CsvImportOptions ? (options as CsvImportOptions).LatitudeFieldName : null;
                                        o.ExternalIdField = options is IFileImportOptions ? (options as IFileImportOptions).ExternalIdField : null;
                                        o.FieldsToUpdate = fieldsToUpdate;
                                        o.CheckListValues = options is IFileImportOptions ? (options as IFileImportOptions).CheckListValues : false;
                                        o.LogFileName = options is IFileImportOptions ? (options as IFileImportOptions).LogFileName : null;
                                        // The layer name is taken from GeoPackage import, else KML
                                        // import, else null.
                                        o.LayerName = options is GeoPackageImportOptions ? (options as GeoPackageImportOptions).LayerName : (options is KmlImportOptions ? (options as KmlImportOptions).LayerName : null);
                                    });

                                    // The factory passes deploymentType, which the container could
                                    // not supply by itself. The LorledexHost setting (host:port)
                                    // points the client at another server.
                                    var lorledexHost = c.Configuration["LorledexHost"];
                                    services.AddSingleton<ILorledexDomain>(sp => string.IsNullOrEmpty(lorledexHost) ? new LorledexDomain(deploymentType) : new LorledexDomain("Custom", "http://", lorledexHost, "/api/"));
                                    // The API client and the format importers and exporters are
                                    // transient. Each is resolved once from the scope below, so
                                    // each run gets its own instances on top of the shared
                                    // singletons.
                                    services.AddTransient<ILorledexApi, LorledexApi>();
                                    services.AddTransient<ImportActionHandler>();
                                    services.AddTransient<CsvExporter>();
                                    services.AddTransient<CsvImporter>();
                                    services.AddTransient<TabExporter>();
                                    services.AddTransient<TabImporter>();
                                    services.AddTransient<ShapeExporter>();
                                    services.AddTransient<ShapeImporter>();
                                    services.AddTransient<KmlExporter>();
                                    services.AddTransient<KmlImporter>();
                                    services.AddTransient<GeoJsonExporter>();
                                    services.AddTransient<GeoJsonImporter>();
                                    services.AddTransient<KpkExporter>();
                                    services.AddTransient<KpkImporter>();
                                    services.AddTransient<GeoPackageExporter>();
                                    services.AddTransient<GeoPackageImporter>();

                                    // Integrity rules
                                    services.AddSingleton<FeatureTypesToProjectsReferentialIntegrity>();
                                    services.AddSingleton<FeatureTypesToQueriesReferentialIntegrity>();
                                    services.AddSingleton<FeatureTypesToFeatureTypesDeleteReferentialIntegrity>();
                                    services.AddSingleton<FeatureTypesToFeatureTypesUpdateReferentialIntegrity>();
                                    // Workers
                                    services.AddSingleton<IImportWorker, ImportWorker>();
                                    services.AddSingleton<IGeoPackageFileWorker, GeoPackageFileWorker>();
                                    services.AddSingleton<IKmlFileWorker, KmlFileWorker>();
                                    services.AddSingleton<IShapeFileWorker, ShapeFileWorker>();
                                    services.AddSingleton<ITabFileWorker, TabFileWorker>();
                                    services.AddSingleton<ICsvFileWorker, CsvFileWorker>();
                                    services.AddSingleton<IKpkFileWorker, KpkFileWorker>();
                                    services.AddSingleton<IGeoJsonFileWorker, GeoJsonFileWorker>();
                                    // A second singleton registration of GeoJsonFileWorker under
                                    // another interface. The container builds a separate instance
                                    // for each registration, so the two interfaces do not share
                                    // one object.
                                    services.AddSingleton<IGeoJSONFileImportService, GeoJsonFileWorker>();
                                    services.AddSingleton<IExportWorker, ExportWorker>();
                                    // JSON reading and writing for the workers go through the
                                    // Newtonsoft-based implementations registered here and below.
                                    services.AddSingleton<IJsonSerializationWorker, inout.NewtonsoftJson.JsonSerializationWorker>();
                                    services.AddSingleton<IJsonDeserializationWorker, inout.NewtonsoftJson.JsonDeserializationWorker>();
                                    services.AddSingleton<IAttachmentUploadWorker, AttachmentUploadWorker>();
                                    services.AddSingleton<IAttachmentDownloadWorker, AttachmentDownloadWorker>();
                                    // Data services
                                    services.AddSingleton<IAttachmentDataService, inout.NewtonsoftJson.Repositories.AttachmentDataService>();
                                    services.AddSingleton<IListDataService, ListDataService>();
                                    services.AddSingleton<IProjectDataService, ProjectDataService>();
                                    services.AddSingleton<IQueryDataService, QueryDataService>();
                                    services.AddSingleton<IProfileDataService, ProfileDataService>();
                                    services.AddSingleton<IFeatureCollectionDataService, inout.NewtonsoftJson.Repositories.FeatureCollectionDataService>();
                                    services.AddSingleton<IAuthDataService, AuthDataService>();
                                    // Other
                                    services.AddSingleton<IHttpWorker, HttpClientWorker>();
                                    services.AddSingleton<IEndpoints, Endpoints>();
                                })
                                .Build();

                // All fifteen services (the API plus fourteen importers and exporters) are
                // resolved up front, although only one is run. Every one of their constructors and
                // dependency graphs is therefore built on each start.
                using (var scope = host.Services.CreateScope())
                {
                    var services = scope.ServiceProvider;
                    var api = services.GetRequiredService<ILorledexApi>();
                    var kpkExport = services.GetRequiredService<KpkExporter>();
                    var kpkImport = services.GetRequiredService<KpkImporter>();
                    var csvExport = services.GetRequiredService<CsvExporter>();
                    var csvImport = services.GetRequiredService<CsvImporter>();
                    var tabExport = services.GetRequiredService<TabExporter>();
                    var tabImport = services.GetRequiredService<TabImporter>();
                    var shapeExport = services.GetRequiredService<ShapeExporter>();
                    var shapeImport = services.GetRequiredService<ShapeImporter>();
                    var kmlExport = services.GetRequiredService<KmlExporter>();
                    var kmlImport = services.GetRequiredService<KmlImporter>();
                    var geoJsonExport = services.GetRequiredService<GeoJsonExporter>();
                    var geoJsonImport = services.GetRequiredService<GeoJsonImporter>();
                    var geoPackageExport = services.GetRequiredService<GeoPackageExporter>();
                    var geoPackageImport = services.GetRequiredService<GeoPackageImporter>();

                    // Stays 0 if ValidateEnvironment returns null, since dispatch is then skipped.
                    var returnValue = 0;
                    try
                    {
                        // ValidateEnvironment throws for an environment it cannot find, so the
                        // catch below returns 1.
                        var env = await api.ValidateEnvironment(envId);
                        if (env is not null)
                        {
                            // MapResult picks the lambda by the runtime type of the parsed
                            // options. Each lambda ignores o because the worker reads its values
                            // from the configured settings. The final lambda is the not-parsed
                            // branch and returns 1; it is not expected here because errors were
                            // already checked.
                            returnValue = await parserResult.MapResult(
                                (KpkExportOptions o) => Export(kpkExport, env),
                                (KpkImportOptions o) => Import(kpkImport, env),
                                (CsvExportOptions o) => Export(csvExport, env),
                                (CsvImportOptions o) => Import(csvImport, env),
                                (TabExportOptions o) => Export(tabExport, env),
                                (TabImportOptions o) => Import(tabImport, env),
                                (ShapeExportOptions o) => Export(shapeExport, env),
                                (ShapeImportOptions o) => Import(shapeImport, env),
                                (KmlExportOptions o) => Export(kmlExport, env),
                                (KmlImportOptions o) => Import(kmlImport, env),
                                (GeoJsonExportOptions o) => Export(geoJsonExport, env),
                                (GeoJsonImportOptions o) => Import(geoJsonImport, env),
                                (GeoPackageExportOptions o) => Export(geoPackageExport, env),
                                (GeoPackageImportOptions o) => Import(geoPackageImport, env),
                                _ => Task.FromResult(1));
                        }
                    }
                    catch (ArgumentException ex)
                    {
                        // Both catch blocks log only the exception message, without a stack trace,
                        // and turn the failure into exit code 1.
                        _logger.LogCritical(ex.Message);
                        returnValue = 1;
                    }
                    catch (Exception ex)
                    {
                        _logger.LogCritical(ex.Message);
                        returnValue = 1;
                    }

                    if (Directory.Exists(tempFolder))
                    {
                        // Recursive delete removes anything the workers left in the temporary
                        // folder.
                        Directory.Delete(tempFolder, true);
                    }
                    return returnValue;
                }
            }
            // Reached when the second parse, which may come from the options file, reported
            // errors.
            return 1;
        }
        // Reached when the first parse of the real arguments reported errors.
        return 1;
    }

    /// <summary>
    /// Builds help with error text from the parser result; errs is not read, so the errors shown
    /// are the result's own and a result without errors shows only the usage.
    /// </summary>
    private static void DisplayHelp<T>(ParserResult<T> result, IEnumerable<Error> errs, bool wasOptions = false, string optionsFile = "")
    {
        // AutoHelp and AutoVersion are off, so the help and version entries are not listed. The
        // example callback returns each example unchanged, and the final true asks for the verb
        // list.
        var helpText = HelpText.AutoBuild(result, h =>
        {
            h.AutoHelp = false;
            h.AutoVersion = false;
            h.AddDashesToOption = true;
            h.AdditionalNewLineAfterOption = false;
            return HelpText.DefaultParsingErrorsHandler(result, h);
        }, e => e, true);

        if (wasOptions)
        {
            // Adds a blank line and then the note above the options section of the help.
            helpText.AddPreOptionsLines(new[] { "", $"The errors above were from using the options loaded from the options file {optionsFile}" });
        };

        // Each replacement removes every occurrence anywhere in the text, even inside other words.
        // This keeps the beta option out of the printed help.
        Console.WriteLine(helpText.ToString().Replace("--beta", "").Replace("beta", ""));
    }

    /// <summary>
    /// Logs the file type's description, awaits the importer, and logs the elapsed time. An
    /// exception from Run is not caught here; it reaches Main's catch and becomes exit code 1.
    /// </summary>
    private static async Task<int> Import(IImporter importer, LorledexEnvironment env)
    {
        var watch = System.Diagnostics.Stopwatch.StartNew();
        _logger.LogInformation("* Launching " + (importer.FileType.GetDescription()) + " import *");

        await importer.Run(env);

        watch.Stop();
        // Hours use (int)TotalHours, so whole days fold into the hour count. For example, 25 h 10
        // min 5 s prints "25 hours, 10 minutes and 5 seconds", and 3930 s prints "1 hours, 5
        // minutes and 30 seconds".
        _logger.LogInformation($"* Completed in {(int)watch.Elapsed.TotalHours} hours, {watch.Elapsed.Minutes} minutes and {watch.Elapsed.Seconds} seconds *");

        // Awaiting a completed task just yields 0, so an import that returns normally always
        // reports success.
        return await Task.FromResult(0);
    }

    /// <summary>
    /// Same pattern as Import for exporters: it logs, awaits Run, logs the elapsed time and returns
    /// 0, and exceptions propagate to Main.
    /// </summary>
    private static async Task<int> Export(IExporter exporter, LorledexEnvironment env)
    {
        var watch = System.Diagnostics.Stopwatch.StartNew();
        _logger.LogInformation("* Launching " + (exporter.FileType.GetDescription()) + " export *");

        await exporter.Run(env);

        watch.Stop();
        _logger.LogInformation($"* Completed in {(int)watch.Elapsed.TotalHours} hours, {watch.Elapsed.Minutes} minutes and {watch.Elapsed.Seconds} seconds *");

        return await Task.FromResult(0);
    }
}
