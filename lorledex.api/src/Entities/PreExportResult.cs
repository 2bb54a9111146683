using lorledex.entities.Interfaces;

namespace lorledex.api.Entities
{
    /// <summary>
    /// What the checks before an export found: the item to export, its fields in export order, its
    /// lists, and for a query the query and its filter.
    /// </summary>
    public class PreExportResult
    {
        public ICatalogueItem Item { get; set; }
        public bool IsTransactionHistory { get; set; }
        public Expression ExportFilter { get; set; }
        public List<Field> ExportFields { get; set; }
        public IEnumerable<ListDTO> Lists { get; set; }
        public bool IsQuery { get; set; }
        public KQuery Query { get; set; }
    }
}
