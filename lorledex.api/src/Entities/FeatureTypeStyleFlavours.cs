/*
 * Holds a feature type's list of style sheets and the id of the default one.
 */
using System.Text.Json.Serialization;

namespace lorledex.api.Entities
{
    public class FeatureTypeStyleFlavours
    {

        /// <summary>
        /// Styles starts as an empty list rather than null.
        /// </summary>
        public FeatureTypeStyleFlavours()
        {
            Styles = new();
        }

        [JsonPropertyName("styles")]
        public List<StyleSheet> Styles { get; set; }

        [JsonPropertyName("default_style_id")]
        public string? DefaultStyleId { get; set; }

        /// <summary>
        /// Each style sheet is copied through its own copy; a null Styles stays null.
        /// </summary>
        public FeatureTypeStyleFlavours copy()
        {
            return (new FeatureTypeStyleFlavours
            {
                DefaultStyleId = this.DefaultStyleId,
                Styles = Styles != null ? this.Styles.Select(s => s.copy()).ToList() : null
            });
        }
    }
}
