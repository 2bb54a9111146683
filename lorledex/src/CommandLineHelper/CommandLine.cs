/*
 * Maps each command-line verb to an options class with getter-only properties, so the CommandLine
 * parser can fill it only through the constructor. The file-format export verbs pass eighteen
 * values unchanged to FileExportOptions, and the file-format import verbs pass seventeen to
 * FileImportOptions, with the GeoPackage and KML imports taking a layer name first. The KPK verbs
 * pass only the ten connection and logging values straight to BaseCommandLineOptions. The options
 * verb derives from nothing and holds just a file path, and the two closing interfaces list the
 * mode-specific values that head the export and import constructors.
 */
using System.Collections;
using System.Collections.Generic;
using CommandLine;

namespace lorledex.CommandLineHelper
{
    /// <summary>
    /// A primary constructor that stores nothing itself: all seventeen parameters go to
    /// FileImportOptions in the same order, so GeoJSON import adds no options beyond the shared
    /// import ones. The false argument keeps this verb from being the default when no verb is
    /// typed.
    /// </summary>
    [Verb("geojsonimport", false, HelpText = "GeoJSON import mode.")]
    internal class GeoJsonImportOptions(
        string typeOfImport,
        string dataset,
        string parentDataset,
        string externalIdField,
        IEnumerable<string> fieldsToUpdate,
        bool checkListValues,
        string logFileName,
        string apiKey,
        string environment,
        string file,
        string proxyHost,
        int? proxyPort,
        string proxyUsername,
        string proxyPassword,
        bool excludeLogFile,
        string logFolder,
        bool beta
        )
        : FileImportOptions(
            typeOfImport,
            dataset,
            parentDataset,
            externalIdField,
            fieldsToUpdate,
            checkListValues,
            logFileName,
            apiKey,
            environment,
            file,
            proxyHost,
            proxyPort,
            proxyUsername,
            proxyPassword,
            excludeLogFile,
            logFolder,
            beta)
    {
    }

    /// <summary>
    /// The eighteen parameters pass through unchanged: the first eight are the export-specific
    /// values and the last ten are the ones BaseCommandLineOptions takes.
    /// </summary>
    [Verb("gpkgexport", false, HelpText = "GeoPackage file export mode.")]
    internal class GeoPackageExportOptions(
       string dataset,
       IEnumerable<string> fields,
       bool documents,
       bool photos,
       bool excludePhotoFooter,
       bool excludeSysFields,
       bool history,
       string listValue,
       string apiKey,
       string environment,
       string file,
       string proxyHost,
       int? proxyPort,
       string proxyUsername,
       string proxyPassword,
       bool excludeLogFile,
       string logFolder,
       bool beta)
       : FileExportOptions(
          dataset,
          fields,
          documents,
          photos,
          excludePhotoFooter,
          excludeSysFields,
          history,
          listValue,
          apiKey,
          environment,
          file,
          proxyHost,
          proxyPort,
          proxyUsername,
          proxyPassword,
          excludeLogFile,
          logFolder,
          beta)
    {

    }

    /// <summary>
    /// This uses an explicit constructor rather than a primary one because the class keeps one
    /// extra value, the layer name, beside the seventeen it forwards.
    /// </summary>
    [Verb("gpkgimport", false, HelpText = "GeoPackage file import mode.")]
    internal class GeoPackageImportOptions : FileImportOptions
    {
        /// <summary>
        /// Set once in the constructor and never changed. It is null when the layername flag is
        /// absent, since the option is not required and has no default.
        /// </summary>
        private readonly string _layerName;
        /// <summary>
        /// layerName comes first and is kept here; the remaining parameters go to FileImportOptions
        /// in their declared order.
        /// </summary>
        public GeoPackageImportOptions(
            string layerName,
            string typeOfImport,
            string dataset,
            string parentDataset,
            string externalIdField,
            IEnumerable<string> fieldsToUpdate,
            bool checkListValues,
            string logFileName,
            string apiKey,
            string environment,
            string file,
            string proxyHost,
            int? proxyPort,
            string proxyUsername,
            string proxyPassword,
            bool excludeLogFile,
            string logFolder,
            bool beta)
            : base(
                typeOfImport,
                dataset,
                parentDataset,
                externalIdField,
                fieldsToUpdate,
                checkListValues,
                logFileName,
                apiKey,
                environment,
                file,
                proxyHost,
                proxyPort,
                proxyUsername,
                proxyPassword,
                excludeLogFile,
                logFolder,
                beta
            )
        {
            // Runs after the base constructor, because the base call in the initializer executes
            // before this body.
            _layerName = layerName;
        }

        /// <summary>
        /// Long name only, with no short letter, unlike the KPK options below.
        /// </summary>
        [Option("layername", HelpText = "Specifies which layer to load from the source GPKG file. Omit this flag to return a list of layers.", Required = false)]
        public string LayerName
        {
            get { return this._layerName; }
        }
    }

    /// <summary>
    /// KML export uses the shared export options unchanged; nothing KML-specific is added.
    /// </summary>
    [Verb("kmlexport", false, HelpText = "KML export mode.")]
    internal class KmlExportOptions(
          string dataset,
          IEnumerable<string> fields,
          bool documents,
          bool photos,
          bool excludePhotoFooter,
          bool excludeSysFields,
          bool history,
          string listValue,
          string apiKey,
          string environment,
          string file,
          string proxyHost,
          int? proxyPort,
          string proxyUsername,
          string proxyPassword,
          bool excludeLogFile,
          string logFolder,
          bool beta) :
       FileExportOptions(
          dataset,
          fields,
          documents,
          photos,
          excludePhotoFooter,
          excludeSysFields,
          history,
          listValue,
          apiKey,
          environment,
          file,
          proxyHost,
          proxyPort,
          proxyUsername,
          proxyPassword,
          excludeLogFile,
          logFolder,
          beta)
    {
    }

    /// <summary>
    /// Mirrors GeoPackageImportOptions field for field; only the verb name and help text differ.
    /// </summary>
    [Verb("kmlimport", false, HelpText = "KML import mode.")]
    internal class KmlImportOptions : FileImportOptions
    {
        private readonly string _layerName;
        public KmlImportOptions(
            string layerName,
            string typeOfImport,
            string dataset,
            string parentDataset,
            string externalIdField,
            IEnumerable<string> fieldsToUpdate,
            bool checkListValues,
            string logFileName,
            string apiKey,
            string environment,
            string file,
            string proxyHost,
            int? proxyPort,
            string proxyUsername,
            string proxyPassword,
            bool excludeLogFile,
            string logFolder,
            bool beta)
            : base(
                typeOfImport,
                dataset,
                parentDataset,
                externalIdField,
                fieldsToUpdate,
                checkListValues,
                logFileName,
                apiKey,
                environment,
                file,
                proxyHost,
                proxyPort,
                proxyUsername,
                proxyPassword,
                excludeLogFile,
                logFolder,
                beta)
        {
            _layerName = layerName;
        }

        /// <summary>
        /// The same optional, long-name-only flag as the GeoPackage layer option; when it is
        /// omitted the property returns null.
        /// </summary>
        [Option("layername", HelpText = "Specifies which layer to load from the source KML file. Omit this flag to return a list of layers.", Required = false)]
        public string LayerName
        {
            get { return this._layerName; }
        }
    }


    /// <summary>
    /// KPK export has its own selection values instead of the file export set. It therefore derives
    /// from BaseCommandLineOptions directly and forwards only the ten shared values.
    /// </summary>
    [Verb("kpkexport", false, HelpText = "Lorledex Package KPK export mode.")]
    internal class KpkExportOptions : BaseCommandLineOptions
    {
        private readonly IEnumerable<string> _datasets;
        private readonly IEnumerable<string> _projects;
        private readonly bool _includeData;
        /// <summary>
        /// The three KPK values are kept in readonly fields and exposed through getter-only
        /// properties, so an instance cannot change after parsing.
        /// </summary>
        public KpkExportOptions(
            IEnumerable<string> datasets,
            IEnumerable<string> projects,
            bool includeData,
            string apiKey,
            string environment,
            string file,
            string proxyHost,
            int? proxyPort,
            string proxyUsername,
            string proxyPassword,
            bool excludeLogFile,
            string logFolder,
            bool beta) :
            base(apiKey, environment, file, proxyHost, proxyPort, proxyUsername, proxyPassword, excludeLogFile, logFolder, beta)
        {
            this._datasets = datasets;
            this._projects = projects;
            this._includeData = includeData;
        }

        /// <summary>
        /// Datasets and Projects carry different SetName values, which the CommandLine parser
        /// treats as mutually exclusive groups, so one command line cannot mix the two lists.
        /// </summary>
        [Option('d', "datasets", SetName = "Datasets", HelpText = "Space separated list of datasets (id or name).", Required = true )]
        public IEnumerable<string> Datasets
        {
            get { return this._datasets; }
        }

        [Option('p', "projects", SetName = "Projects", HelpText = "Space separated list of projects (id or name).", Required = true)]
        public IEnumerable<string> Projects
        {
            get { return this._projects; }
        }

        /// <summary>
        /// A switch: true when the flag is present, false otherwise.
        /// </summary>
        [Option('i', "includedata", Required = false, HelpText = "Include data?")]
        public bool IncludeData
        {
            get { return this._includeData; }
        }
    }

    /// <summary>
    /// Takes no values of its own; everything, including the file, goes to BaseCommandLineOptions.
    /// </summary>
    [Verb("kpkimport", false, HelpText = "Lorledex Package KPK import mode.")]
    internal class KpkImportOptions(
        string apiKey,
        string environment,
        string file,
        string proxyHost,
        int? proxyPort,
        string proxyUsername,
        string proxyPassword,
        bool excludeLogFile,
        string logFolder,
        bool beta) :
        BaseCommandLineOptions(apiKey, environment, file, proxyHost, proxyPort, proxyUsername, proxyPassword, excludeLogFile, logFolder, beta)
    {
    }

    /// <summary>
    /// Public and not derived from BaseCommandLineOptions, so this verb carries none of the
    /// connection or logging options and holds only the path of the file to load options from.
    /// </summary>
    [Verb("options", false, HelpText = "Load command line options from a specified file.")]
    public class OptionsFileCommandLineOptions
    {
        private readonly string _optionsFile;
        public OptionsFileCommandLineOptions(string optionsFile)
        {
            this._optionsFile = optionsFile;
        }

        /// <summary>
        /// Required, so parsing this verb fails without -o or --optionsfile.
        /// </summary>
        [Option('o', "optionsfile", HelpText = "The file to load the options from", Required = true)]
        public string OptionsFile
        {
            get { return _optionsFile; }
        }
    }


    /// <summary>
    /// Shapefile export forwards the eighteen export values without adding any.
    /// </summary>
    [Verb("shpexport", false, HelpText = "ESRI Shapefile export mode.")]
    internal class ShapeExportOptions(
          string dataset,
          IEnumerable<string> fields,
          bool documents,
          bool photos,
          bool excludePhotoFooter,
          bool excludeSysFields,
          bool history,
          string listValue,
          string apiKey,
          string environment,
          string file,
          string proxyHost,
          int? proxyPort,
          string proxyUsername,
          string proxyPassword,
          bool excludeLogFile,
          string logFolder,
          bool beta) :
       FileExportOptions(
          dataset,
          fields,
          documents,
          photos,
          excludePhotoFooter,
          excludeSysFields,
          history,
          listValue,
          apiKey,
          environment,
          file,
          proxyHost,
          proxyPort,
          proxyUsername,
          proxyPassword,
          excludeLogFile,
          logFolder,
          beta)
    {

    }

    /// <summary>
    /// Shapefile import adds nothing to the shared import options.
    /// </summary>
    [Verb("shpimport", false,HelpText = "ESRI Shapefile import mode.")]
    internal class ShapeImportOptions(
        string typeOfImport,
        string dataset,
        string parentDataset,
        string externalIdField,
        IEnumerable<string> fieldsToUpdate,
        bool checkListValues,
        string logFileName,
        string apiKey,
        string environment,
        string file,
        string proxyHost,
        int? proxyPort,
        string proxyUsername,
        string proxyPassword,
        bool excludeLogFile,
        string logFolder,
        bool beta)
        : FileImportOptions
        (
            typeOfImport,
            dataset,
            parentDataset,
            externalIdField,
            fieldsToUpdate,
            checkListValues,
            logFileName,
            apiKey,
            environment,
            file,
            proxyHost,
            proxyPort,
            proxyUsername,
            proxyPassword,
            excludeLogFile,
            logFolder,
            beta
        )
    {

    }


    /// <summary>
    /// This uses an explicit constructor rather than a primary one, but it behaves like the
    /// primary-constructor export verbs: every parameter is passed to the base in order and the
    /// body is empty.
    /// </summary>
    [Verb("tabexport", false, HelpText = "MapInfo TAB file export mode.")]
    internal class TabExportOptions : FileExportOptions
    {
        public TabExportOptions(
            string dataset,
            IEnumerable<string> fields,
            bool documents,
            bool photos,
            bool excludePhotoFooter,
            bool excludeSysFields,
            bool history,
            string listValue,
            string apiKey,
            string environment,
            string file,
            string proxyHost,
            int? proxyPort,
            string proxyUsername,
            string proxyPassword,
            bool excludeLogFile,
            string logFolder,
            bool beta
            )
            : base(
                dataset,
                fields,
                documents,
                photos,
                excludePhotoFooter,
                excludeSysFields,
                history,
                listValue,
                apiKey,
                environment,
                file,
                proxyHost,
                proxyPort,
                proxyUsername,
                proxyPassword,
                excludeLogFile,
                logFolder,
                beta
            )
        {

        }
    }

    /// <summary>
    /// Follows the same pattern as TabExportOptions on the import side: seventeen values are
    /// forwarded and the class has no fields of its own.
    /// </summary>
    [Verb("tabimport", false, HelpText = "MapInfo TAB file import mode.")]
    internal class TabImportOptions : FileImportOptions
    {
        public TabImportOptions(
            string typeOfImport,
            string dataset,
            string parentDataset,
            string externalIdField,
            IEnumerable<string> fieldsToUpdate,
            bool checkListValues,
            string logFileName,
            string apiKey,
            string environment,
            string file,
            string proxyHost,
            int? proxyPort,
            string proxyUsername,
            string proxyPassword,
            bool excludeLogFile,
            string logFolder,
            bool beta
            )
            : base(
                typeOfImport,
                dataset,
                parentDataset,
                externalIdField,
                fieldsToUpdate,
                checkListValues,
                logFileName,
                apiKey,
                environment,
                file,
                proxyHost,
                proxyPort,
                proxyUsername,
                proxyPassword,
                excludeLogFile,
                logFolder,
                beta
            )
        {

        }

    }

    /// <summary>
    /// The members match, in name and order, the first eight constructor parameters of every export
    /// verb above. These are the values FileExportOptions receives beyond the shared base set.
    /// </summary>
    public interface IFileExportOptions
    {
        string Dataset { get; }
        IEnumerable<string> Fields { get; }
        bool Documents { get; }
        bool Photos { get; }
        bool ExcludePhotoFooter { get; }
        bool ExcludeSysFields { get; }
        bool History { get; }
        string ListValue { get; }
    }

    /// <summary>
    /// The members match the first seven constructor parameters shared by all import verbs; the
    /// layer name of the GeoPackage and KML imports is not part of it.
    /// </summary>
    public interface IFileImportOptions
    {
        string TypeOfImport { get; }
        string Dataset { get; }
        string ParentDataset { get; }
        string ExternalIdField { get; }
        IEnumerable<string> FieldsToUpdate { get; }
        bool CheckListValues { get; }
        string LogFileName { get; }
    }
}
