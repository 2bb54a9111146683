namespace lorledex.api.Entities
{
    /// <summary>
    /// Plain holder, and nothing checks that AttachmentCount matches the entries in JsonFile.
    /// </summary>
    public class AttachmentField
    {
        /// <summary>
        /// Dataset ID
        /// </summary>
        public string DataSetId { get; set; }

        /// <summary>
        /// The feature type Id
        /// </summary>
        public string FeatureTypeId { get; set; }

        /// <summary>
        /// The attachment control id
        /// </summary>
        public string FieldName { get; set; }

        /// <summary>
        /// The json file which consists of feature pk (serial) and filename
        /// </summary>
        public string JsonFile { get; set; }

        /// <summary>
        /// Folder containing the attachments
        /// </summary>
        public string AttachmentFolder { get; set; }

        /// <summary>
        /// How many attachments
        /// </summary>
        public int AttachmentCount { get; set; }
    }
}
