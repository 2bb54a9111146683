namespace lorledex.api.Entities
{
    /// <summary>
    /// Files made while preparing a GeoJSON file for export: the main working file, one file per
    /// array (attachment) property, the list display-value columns and the renamed properties.
    /// </summary>
    public class ExportPreparationResult
    {
        public string InFile { get; set; }
        public string WorkingFolder { get; set; }
        public string WorkingFile { get; set; }
        public ArrayPropertyResult[] ArrayPropertyResults { get; set; }
        public ListPropertyAlias[] ListPropertyAliases { get; set; }
        /// <summary>
        /// Field id to the property name it was exported under, for renamed properties only.
        /// </summary>
        public Dictionary<string, string> ExportPropertiesIdsMap { get; set; }
    }
}
