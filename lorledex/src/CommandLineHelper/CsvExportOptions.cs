/*
 * Binds the csvexport verb to the shared export options. It adds no options of its own and
 * forwards every constructor argument, unchanged and in the same order, to FileExportOptions.
 */
using CommandLine;

namespace lorledex.CommandLineHelper;

[Verb("csvexport", HelpText = "CSV export mode.")]
internal class CsvExportOptions : FileExportOptions
{
    public CsvExportOptions(
        string dataset, IEnumerable<string> fields, bool documents, bool photos, bool excludePhotoFooter, bool excludeSysFields, bool history,
        string listValue, string apiKey, string environment, string file, string proxyHost, int? proxyPort,
        string proxyUsername,
        string proxyPassword, bool excludeLogFile, string logFolder, bool beta) :
        base(dataset, fields, documents, photos, excludePhotoFooter, excludeSysFields, history, listValue, apiKey, environment, file,
            proxyHost, proxyPort, proxyUsername, proxyPassword, excludeLogFile, logFolder, beta)
    {
    }
}
