/*
 * Carries the destination dataset and the optional parent dataset, update fields and external-id
 * field that the pre-conversion checks return for the post-conversion checks and the import action
 * handler.
 */
#region

using lorledex.api.Entities;
using System.Collections.Generic;

#endregion

namespace lorledex.Workers.Import;

public class DatasetImportSettings
{
    public KDataset DestDataset { get; set; }
    public KDataset? ParentDestDataset { get; set; }
    public List<KField>? UpdateFields { get; set; }
    public KField? ExternalIdField { get; set; }
}
