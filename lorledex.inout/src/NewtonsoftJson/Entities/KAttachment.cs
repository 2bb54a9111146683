/*
 * Newtonsoft.Json contracts for an attachment record, its details and metadata, image metadata and
 * rational numbers. JsonProperty maps each C# property to a snake_case or camelCase JSON key. Most
 * members use NullValueHandling.Ignore, so they are omitted from output when null, and a JSON null
 * leaves them at their default when read.
 */
using Newtonsoft.Json;
namespace lorledex.inout.NewtonsoftJson.Entities
{
    public class KAttachment
    {
        /// <summary>
        /// Id and Data have no NullValueHandling setting, so a null value is written out as an
        /// explicit null.
        /// </summary>
        [JsonProperty(PropertyName = "attachment_id")]
        public string Id { get; set; }

        [JsonProperty(PropertyName = "attachment")]
        public string Data { get; set; }

        /// <summary>
        /// 'data' and 'metadata' share the KAttachmentDetails shape but are filled independently.
        /// </summary>
        [JsonProperty(PropertyName = "data", NullValueHandling = NullValueHandling.Ignore)]
        public KAttachmentDetails Details { get; set; }

        [JsonProperty(PropertyName = "metadata", NullValueHandling = NullValueHandling.Ignore)]
        public KAttachmentDetails UploadMetadata { get; set; }

        /// <summary>
        /// Nullable dates are skipped when unset. When present, Newtonsoft converts the JSON date
        /// text to a DateTime.
        /// </summary>
        [JsonProperty(PropertyName = "created", NullValueHandling = NullValueHandling.Ignore)]
        public System.DateTime? Created { get; set; }

        [JsonProperty(PropertyName = "modified", NullValueHandling = NullValueHandling.Ignore)]
        public System.DateTime? Modified { get; set; }

        [JsonProperty(PropertyName = "created_by", NullValueHandling = NullValueHandling.Ignore)]
        public string CreatedBy { get; set; }

        [JsonProperty(PropertyName = "modified_by", NullValueHandling = NullValueHandling.Ignore)]
        public string ModifiedBy { get; set; }

        [JsonProperty(PropertyName = "sync_date", NullValueHandling = NullValueHandling.Ignore)]
        public System.DateTime? SyncDate { get; set; }

        [JsonProperty(PropertyName = "sync_type", NullValueHandling = NullValueHandling.Ignore)]
        public string SyncType { get; set; }

        [JsonProperty(PropertyName = "server_created", NullValueHandling = NullValueHandling.Ignore)]
        public System.DateTime? ServerCreated { get; set; }

        [JsonProperty(PropertyName = "feature_id", NullValueHandling = NullValueHandling.Ignore)]
        public string FeatureId { get; set; }

        [JsonProperty(PropertyName = "feature_type_id", NullValueHandling = NullValueHandling.Ignore)]
        public string FeatureTypeId { get; set; }
    };

    /// <summary>
    /// Holds an attachment's type, encoding, owning feature ids, alias, source file name and the
    /// optional overlay and image metadata. Every member is omitted from output when null.
    /// </summary>
    public class KAttachmentDetails
    {
        [JsonProperty(PropertyName = "type", NullValueHandling = NullValueHandling.Ignore)]
        public string Type { get; set; }

        [JsonProperty(PropertyName = "encoding", NullValueHandling = NullValueHandling.Ignore)]
        public string Encoding { get; set; }

        [JsonProperty(PropertyName = "feature_type_id", NullValueHandling = NullValueHandling.Ignore)]
        public string FeatureTypeId { get; set; }

        [JsonProperty(PropertyName = "feature_id", NullValueHandling = NullValueHandling.Ignore)]
        public string FeatureId { get; set; }

        [JsonProperty(PropertyName = "created", NullValueHandling = NullValueHandling.Ignore)]
        public System.DateTime? Created { get; set; }

        [JsonProperty(PropertyName = "modified", NullValueHandling = NullValueHandling.Ignore)]
        public System.DateTime? Modified { get; set; }

        [JsonProperty(PropertyName = "alias", NullValueHandling = NullValueHandling.Ignore)]
        public string Alias { get; set; }

        [JsonProperty(PropertyName = "source_filename", NullValueHandling = NullValueHandling.Ignore)]
        public string SourceFilename { get; set; }

        /// <summary>
        /// Nested object under 'overlay_image' that holds the SVG text as a single string.
        /// </summary>
        [JsonProperty(PropertyName = "overlay_image", NullValueHandling = NullValueHandling.Ignore)]
        public OverlaySVG Overlay { get; set; }

        [JsonProperty(PropertyName = "image_metadata", NullValueHandling = NullValueHandling.Ignore)]
        public ImageMetadata ImageMetadata { get; set; }


    };

    public class OverlaySVG
    {
        [JsonProperty(PropertyName = "svg", NullValueHandling = NullValueHandling.Ignore)]
        public string SVG { get; set; }

    };

    /// <summary>
    /// Carries the GPS position twice, as lists of Rational values and as decimals. Nothing here
    /// converts one form into the other.
    /// </summary>
    public class ImageMetadata
    {

        /// <summary>
        /// Declared dynamic, so Newtonsoft fills it with whatever JSON sits under 'raw', such as a
        /// JObject or a JValue, with no fixed schema.
        /// </summary>
        [JsonProperty(PropertyName = "raw", NullValueHandling = NullValueHandling.Ignore)]
        public dynamic Raw { get; set; }

        /// <summary>
        /// Kept as a string, unlike the DateTime? members elsewhere, so its text is never parsed as
        /// a date.
        /// </summary>
        [JsonProperty(PropertyName = "datetime", NullValueHandling = NullValueHandling.Ignore)]
        public string Datetime { get; set; }

        [JsonProperty(PropertyName = "gpsAltitude", NullValueHandling = NullValueHandling.Ignore)]
        public Rational GpsAltitude { get; set; }

        [JsonProperty(PropertyName = "gpsAltitudeRef", NullValueHandling = NullValueHandling.Ignore)]
        public string GpsAltitudeRef { get; set; }

        [JsonProperty(PropertyName = "gpsLatitude", NullValueHandling = NullValueHandling.Ignore)]
        public System.Collections.Generic.List<Rational> GpsLatitude { get; set; }

        [JsonProperty(PropertyName = "gpsLatitudeRef", NullValueHandling = NullValueHandling.Ignore)]
        public string GpsLatitudeRef { get; set; }

        [JsonProperty(PropertyName = "gpsLongitude", NullValueHandling = NullValueHandling.Ignore)]
        public System.Collections.Generic.List<Rational> GpsLongitude { get; set; }

        [JsonProperty(PropertyName = "gpsLongitudeRef", NullValueHandling = NullValueHandling.Ignore)]
        public string GpsLongitudeRef { get; set; }

        /// <summary>
        /// Decimal and int members cannot be null, so NullValueHandling.Ignore never drops them,
        /// and an unset value is written as 0.
        /// </summary>
        [JsonProperty(PropertyName = "gpsLatitudeDecimal", NullValueHandling = NullValueHandling.Ignore)]
        public decimal GpsLatitudeDecimal { get; set; }

        [JsonProperty(PropertyName = "gpsLongitudeDecimal", NullValueHandling = NullValueHandling.Ignore)]
        public decimal GpsLongitudeDecimal { get; set; }

        [JsonProperty(PropertyName = "make", NullValueHandling = NullValueHandling.Ignore)]
        public string Make { get; set; }

        [JsonProperty(PropertyName = "model", NullValueHandling = NullValueHandling.Ignore)]
        public string Model { get; set; }

        [JsonProperty(PropertyName = "orientation", NullValueHandling = NullValueHandling.Ignore)]
        public int Orientation { get; set; }
    };

    /// <summary>
    /// Keeps a fraction as its two integer parts. Nothing here divides them, so a zero denominator
    /// is stored as given.
    /// </summary>
    public class Rational
    {
        [JsonProperty(PropertyName = "numerator", NullValueHandling = NullValueHandling.Ignore)]
        public int Numerator { get; set; }

        [JsonProperty(PropertyName = "denominator", NullValueHandling = NullValueHandling.Ignore)]
        public int Denominator { get; set; }
    };
}
