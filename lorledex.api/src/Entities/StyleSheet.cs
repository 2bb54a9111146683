/*
 * A named style sheet whose default style holds the point, line and polygon drawing styles; copy
 * returns a separate instance.
 */
using lorledex.entities.Extensions;
using System.Text.Json.Serialization;

namespace lorledex.api.Entities
{
    public class StyleSheet
    {
        [JsonPropertyName("id")]
        public string Id { get; set; }

        [JsonPropertyName("name")]
        public string Name { get; set; }

        [JsonPropertyName("default_style")]
        public FeatureStyle DefaultStyle { get; set; }

        /// <summary>
        /// Deep copy: the default style is cloned.
        /// </summary>
        public StyleSheet copy()
        {
            // Id and Name are strings, which cannot be changed in place, so sharing them keeps the
            // copy separate from its original.
            return new StyleSheet
            {
                Id = this.Id,
                Name = this.Name,
                DefaultStyle = this.DefaultStyle.Clone()
            };
        }
    }
}
