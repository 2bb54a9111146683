/*
 * Adds dataset selection, a field list, attachment, system-field, history and list-value settings
 * on top of BaseCommandLineOptions. It exposes them through IFileExportOptions so export code can
 * read them without knowing the concrete verb. The constructor stores the eight export values and
 * hands the rest to the base constructor unchanged.
 */
using CommandLine;

namespace lorledex.CommandLineHelper;

/// <summary>
/// Export options shared by the file export verbs (csvexport, geojsonexport, gpkgexport, kmlexport,
/// shpexport, tabexport), layered on the base connection, file and logging options.
/// </summary>
public class FileExportOptions : BaseCommandLineOptions, IFileExportOptions
{
    public FileExportOptions(
        string dataset, IEnumerable<string> fields, bool documents, bool photos, bool excludePhotoFooter, bool excludeSysFields, bool history,
        string listValue, string apiKey,
        string environment, string file, string proxyHost, int? proxyPort, string proxyUsername, string proxyPassword,
        bool excludeLogFile,
        string logFolder, bool beta) : base(apiKey, environment, file, proxyHost, proxyPort, proxyUsername, proxyPassword,
        excludeLogFile, logFolder, beta)
    {
        _dataset = dataset;
        _fields = fields;
        _documents = documents;
        _photos = photos;
        _excludePhotoFooter = excludePhotoFooter;
        _excludeSysFields = excludeSysFields;
        _history = history;
        _listValue = listValue;
    }

    /// <summary>
    /// Dataset is the only required export option; omitted boolean switches stay false.
    /// </summary>
    [Option('d', "dataset", Required = true, HelpText = "Dataset to export.")]
    public string Dataset
    {
        get => _dataset;
    }

    /// <summary>
    /// Nothing here supplies a column list when --fields is omitted. The all-columns default in the
    /// help text is left to whatever reads this property.
    /// </summary>
    [Option("fields", Required = false, HelpText = "(Default: all columns) Fields to export.")]
    public IEnumerable<string> Fields
    {
        get => _fields;
    }

    [Option("documents", Required = false, HelpText = "Include documents?")]
    public bool Documents
    {
        get => _documents;
    }

    /// <summary>
    /// Photos and ExcludePhotoFooter share the Photos set name, so the parser accepts them
    /// together.
    /// </summary>
    [Option("photos", SetName = "Photos", Required = false, HelpText = "Include photos?")]
    public bool Photos
    {
        get => _photos;
    }

    [Option("excludephotofooter", SetName = "Photos", Required = false, HelpText = "Exclude photo footer?")]
    public bool ExcludePhotoFooter
    {
        get => _excludePhotoFooter;
    }
    
    [Option("excludesysfields", Required = false, HelpText = "Exclude system fields, such as '_id'?")]
    public bool ExcludeSysFields
    {
        get => _excludeSysFields;
    }

    [Option("history", Required = false, HelpText = "Export dataset transaction history?")]
    public bool History
    {
        get => _history;
    }

    /// <summary>
    /// The help text lists unique, display and both, but the value is stored as a plain string with
    /// no check here. The attribute sets no Default, so an omitted --listvalue leaves the property
    /// null.
    /// </summary>
    [Option("listvalue", Required = false,
        HelpText = "(Default: unique) List values to export. Value must be one of (unique, display or both).")]
    public string ListValue
    {
        get => _listValue;
    }

    private readonly string _dataset;
    private readonly IEnumerable<string> _fields;
    private readonly bool _documents;
    private readonly bool _photos;
    private readonly bool _excludePhotoFooter;
    private readonly string _listValue;
    private readonly bool _excludeSysFields;
    private readonly bool _history;
}
