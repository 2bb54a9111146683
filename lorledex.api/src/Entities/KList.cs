/*
 * Defines the JSON shape of a value list and its entries, giving each property a System.Text.Json
 * key name and a Description attribute carrying help text. A KList nests its entries as an items
 * array of KListItem objects, so a whole list serializes as one object.
 */
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Serialization;

namespace lorledex.api.Entities
{
    /// <summary>
    /// A value list that fields can point to by id.
    /// </summary>
    public class KList
    {
        [System.ComponentModel.Description("The list id. A field contrained by a list will use the list id")]
        [JsonPropertyName("id")]
        public string Id { get; set; }

        [System.ComponentModel.Description("The name of the list")]
        [JsonPropertyName("alias")]
        public string Alias { get; set; }

        /// <summary>
        /// Serialized under the key "default" rather than the property name.
        /// </summary>
        [System.ComponentModel.Description("The default value")]
        [JsonPropertyName("default")]
        public string DefaultValue { get; set; }

        [System.ComponentModel.Description("The description of the list")]
        [JsonPropertyName("description")]
        public string Description { get; set; }

        /// <summary>
        /// Kept as plain text rather than a date type, so this class applies no date format.
        /// </summary>
        [System.ComponentModel.Description("When the list was created")]
        [JsonPropertyName("created")]
        public string Created { get; set; }

        /// <summary>
        /// Dropped from the JSON when null, so a list that was never modified is written without a
        /// "modified" key, while Created has no such attribute.
        /// </summary>
        [System.ComponentModel.Description("When the list was last modified")]
        [JsonPropertyName("modified")]
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        public string Modified { get; set; }

        [System.ComponentModel.Description("Who created the list")]
        [JsonPropertyName("created_by")]
        public string CreatedBy { get; set; }

        /// <summary>
        /// Follows the same null rule as Modified.
        /// </summary>
        [System.ComponentModel.Description("Who modified the list last")]
        [JsonPropertyName("modified_by")]
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        public string ModifiedBy { get; set; }

        /// <summary>
        /// Any sequence can be assigned here, and System.Text.Json fills it with a List when
        /// deserializing.
        /// </summary>
        [System.ComponentModel.Description("An array of list items. All list items must have a unique value across the list. The list item label can be duplicated")]
        [JsonPropertyName("items")]
        public IEnumerable<KListItem> Items { get; set; }
    }

    /// <summary>
    /// One list entry. Value must be unique within the list, while Alias is only the display text
    /// and may repeat.
    /// </summary>
    public class KListItem
    {
        [System.ComponentModel.Description("A unique list item value")]
        [JsonPropertyName("value")]
        public string Value { get; set; }

        [System.ComponentModel.Description("The list item alias that is used when displaying values from the list")]
        [JsonPropertyName("alias")]
        public string Alias { get; set; }
    }
}
