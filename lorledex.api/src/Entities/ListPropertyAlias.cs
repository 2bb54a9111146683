namespace lorledex.api.Entities
{
    /// <summary>
    /// A list field's property and the name of the column holding its display values.
    /// </summary>
    public class ListPropertyAlias
    {
        public string PropertyName { get; set; }
        public string ListPropertyName { get; set; }
    }
}
