/*
 * Collects what an import needs on top of BaseCommandLineOptions: the action, target dataset,
 * optional parent link, matching key, nominated fields, list-value checking and log file name. It
 * exposes these through IFileImportOptions. The class has no Verb attribute itself. Verb classes
 * such as CsvImportOptions derive from it and forward these values through the constructor, which
 * stores them and passes the rest to the base.
 */
using CommandLine;

namespace lorledex.CommandLineHelper;

public class FileImportOptions : BaseCommandLineOptions, IFileImportOptions
{
    public FileImportOptions(
        string typeOfImport, string dataset, string parentDataset, string externalIdField, IEnumerable<string> fieldsToUpdate,
        bool checkListValues,
        string logFileName, string apiKey, string environment, string file, string proxyHost, int? proxyPort, string proxyUsername,
        string proxyPassword, bool excludeLogFile, string logFolder, bool beta) :
        base(apiKey, environment, file, proxyHost, proxyPort, proxyUsername, proxyPassword, excludeLogFile, logFolder, beta)
    {
        _typeOfImport = typeOfImport;
        _dataset = dataset;
        _parentDataset = parentDataset;
        _externalIdField = externalIdField;
        _fieldsToUpdate = fieldsToUpdate;
        _checkListValues = checkListValues;
        _logFileName = logFileName;
    }

    /// <summary>
    /// The six action names appear only in the help text. This class keeps the raw string and does
    /// not check it.
    /// </summary>
    [Option("action", Required = true, HelpText =
        "Specifies the import action.\nAction must be one of the following:\n" +
        "'new' : creates a new dataset.\n" +
        "'replace' : replaces all the records in an existing dataset.\n" +
        "'append' : appends records to an existing dataset.\n" +
        "'append_update' : appends records and updates matching fields in existing records based on a unique id field.\n" +
        "'update_matching' : updates matching fields in records in an existing dataset based on a unique id field.\n" +
        "'update_nominated' : updates nominated fields in records in an existing dataset based on a unique id field.")]
    public string TypeOfImport
    {
        get => _typeOfImport;
    }

    [Option('d', "dataset", Required = true, HelpText = "The name of the dataset.")]
    public string Dataset
    {
        get => _dataset;
    }

    /// <summary>
    /// The help text requires a _parent_id column in the source file, but nothing in this class
    /// verifies that.
    /// </summary>
    [Option("parentlink", Required = false, HelpText = "The name of the dataset to link records to. The source file must contain the linking field _parent_id.")]
    public string ParentDataset
    {
        get => _parentDataset;
    }

    /// <summary>
    /// When omitted the property is null; the help text says the system _id field is then used.
    /// </summary>
    [Option("uif", Required = false,
        HelpText = "Specifies the unique id field for selecting records. If not set the default is the lorledex system field '_id'.")]
    public string ExternalIdField
    {
        get => _externalIdField;
    }

    /// <summary>
    /// Not marked Required, because only the update_nominated action needs it. The attribute cannot
    /// express that dependency, so it is not enforced here.
    /// </summary>
    [Option("fields", Required = false, HelpText = "(required when --action update_nominated) specifies the fields to update.")]
    public IEnumerable<string> FieldsToUpdate
    {
        get => _fieldsToUpdate;
    }

    [Option("checklistvalues", Required = false, HelpText = "Check if data for list fields is to be checked?")]
    public bool CheckListValues
    {
        get => _checkListValues;
    }

    /// <summary>
    /// Only the file name is overridden; the folder still comes from --logfolder.
    /// </summary>
    [Option("logfilename", Required = false,
        HelpText = "OPTIONAL. Overrides the default log filename. Use --logfolder to override the default location.")]
    public string LogFileName
    {
        get => _logFileName;
    }

    private readonly string _typeOfImport;
    private readonly string _dataset;
    private readonly string _parentDataset;
    private readonly string _externalIdField;
    private readonly IEnumerable<string> _fieldsToUpdate;
    private readonly bool _checkListValues;
    private readonly string _logFileName;
}
