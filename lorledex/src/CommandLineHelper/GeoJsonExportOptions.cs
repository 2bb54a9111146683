/*
 * Binds the geojsonexport verb to the shared export options. It defines no options of its own and
 * passes every constructor argument, in order, straight to FileExportOptions.
 */
using CommandLine;

namespace lorledex.CommandLineHelper;

[Verb("geojsonexport", HelpText = "GeoJSON export mode.")]
internal class GeoJsonExportOptions : FileExportOptions
{
    public GeoJsonExportOptions(
        string dataset, IEnumerable<string> fields, bool documents, bool photos, bool excludePhotoFooter, bool excludeSysFields, bool history,
        string listValue, string apiKey, string environment, string file, string proxyHost, int? proxyPort,
        string proxyUsername,
        string proxyPassword, bool excludeLogFile, string logFolder, bool beta) : base(dataset, fields, documents, photos, excludePhotoFooter, excludeSysFields, history,
        listValue, apiKey, environment, file, proxyHost, proxyPort, proxyUsername, proxyPassword, excludeLogFile, logFolder, beta)
    {
    }
}
