/*
 * Edit, visibility and required flags for one form field under short JSON keys; copy returns a new
 * instance with the same three flags.
 */
using System.Text.Json.Serialization;

namespace lorledex.api.Entities
{
    public class FieldConstraint
    {
        [JsonPropertyName("edit")]
        public bool Editible { get; set; }

        [JsonPropertyName("vis")]
        public bool Visible { get; set; }

        [JsonPropertyName("req")]
        public bool Required { get; set; }
        public FieldConstraint copy()
        {
            return (new FieldConstraint
            {
                Editible = this.Editible,
                Required = this.Required,
                Visible = this.Visible
            });

        }
    }
}
