/*
 * Binds the csvimport verb to the shared import options and adds two optional names for the source
 * columns that hold longitude and latitude. These two extra values come first in the constructor.
 * The remaining arguments pass through unchanged to FileImportOptions.
 */
using CommandLine;

namespace lorledex.CommandLineHelper;

[Verb("csvimport", HelpText = "CSV import mode.")]
internal class CsvImportOptions : FileImportOptions
{
    public CsvImportOptions(
        string longitudeFieldName,
        string latitudeFieldName, string typeOfImport, string dataset,
        string parentDataset, string externalIdField, IEnumerable<string> fieldsToUpdate, bool checkListValues, string logFileName,
        string apiKey,
        string environment, string file, string proxyHost, int? proxyPort, string proxyUsername, string proxyPassword,
        bool excludeLogFile,
        string logFolder, bool beta
    ) : base(typeOfImport, dataset, parentDataset, externalIdField, fieldsToUpdate, checkListValues, logFileName, apiKey, environment, file, proxyHost,
        proxyPort, proxyUsername, proxyPassword, excludeLogFile, logFolder, beta)
    {
        // Only the coordinate field names are stored here; every other value is kept by the base
        // classes.
        _longitudeFieldName = longitudeFieldName;
        _latitudeFieldName = latitudeFieldName;
    }

    /// <summary>
    /// Both coordinate options are optional, so an omitted name leaves its property null.
    /// </summary>
    [Option("longitudefieldname", Required = false, HelpText = "Field name that designates the longitude.")]
    public string LongitudeFieldName
    {
        get => _longitudeFieldName;
    }

    [Option("latitudefieldname", Required = false, HelpText = "Field name that designates the latitude.")]
    public string LatitudeFieldName
    {
        get => _latitudeFieldName;
    }

    private readonly string _longitudeFieldName;
    private readonly string _latitudeFieldName;
}
