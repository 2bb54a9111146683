namespace lorledex.api.Entities
{
    /// <summary>
    /// Plain holder with no checks, so Count is not checked against the contents of WorkingFile.
    /// </summary>
    public class ArrayPropertyResult
    {
        /// <summary>
        /// The feature property name
        /// </summary>
        public string PropertyName { get; set; }

        /// <summary>
        /// Temp filename
        /// </summary>
        public string WorkingFile { get; set; }

        public string FieldInputType { get; set; }

        /// <summary>
        /// Quantity of items
        /// </summary>
        public int Count { get; set; }
    }
}
