#region

using lorledex.entities.Enums;
using System.Collections.Generic;

#endregion

namespace lorledex.Workers.Import;

/// <summary>
/// Filled from the parsed command-line options (services.Configure in program.cs) and injected
/// through IOptions into the six file importers.
/// </summary>
public class FileImportSettings
{
    public string Dataset { get; set; }
    public string ParentDataset { get; set; }
    /// <summary>
    /// Null and empty both mean no parent dataset.
    /// </summary>
    public bool UseParentDataset => !string.IsNullOrEmpty(ParentDataset);
    public string LongitudeFieldName { get; set; }
    public string LatitudeFieldName { get; set; }
    public ImportAction TypeOfImport { get; set; }
    public string ExternalIdField { get; set; }
    /// <summary>
    /// Null and empty both mean no external ID field.
    /// </summary>
    public bool UseExternalIdField => !string.IsNullOrEmpty(ExternalIdField);
    public IEnumerable<string> FieldsToUpdate { get; set; }
    public bool CheckListValues { get; set; }
    public string LogFileName { get; set; }
    public string LayerName { get; set; }
}
