/*
 * Stores a named variant of a feature type's form: its own id, audit fields and alias, per-field
 * overrides and its own rules, all as JSON. FeatureType.transmog applies one to a feature type,
 * and FeatureType.extractFlavour builds one or refreshes it.
 */
using System.Text.Json.Serialization;

namespace lorledex.api.Entities
{
    public class FormFlavour
    {
        [JsonPropertyName("flavour_name")]
        public string FlavourName { get; set; }

        [JsonPropertyName("display_name")]
        public string FlavourDisplayName { get; set; }

        [JsonPropertyName("_id")]
        public string Id { get; set; }
        [JsonPropertyName("_created")]
        public DateTime? Created { get; set; }
        [JsonPropertyName("_modified")]
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        public DateTime? Modified { get; set; }

        [JsonPropertyName("_created_by")]
        public string CreatedBy { get; set; }

        [JsonPropertyName("_modified_by")]
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        public string ModifiedBy { get; set; }

        [JsonPropertyName("alias")]
        public string Alias { get; set; }

        /// <summary>
        /// Matched to the feature type's fields by Id when the flavour is applied; ids the type
        /// lacks are dropped there.
        /// </summary>
        [JsonPropertyName("fields")]
        public List<FieldFlavour> Fields { get; set; }

        [JsonPropertyName("rules")]
        public List<FieldRule> Rules { get; set; }

        [JsonPropertyName("default_profile_rules")]
        public ProfileRule DefaultProfileRules { get; set; }

        /// <summary>
        /// Each field and rule is copied through its own copy; a null Fields becomes an empty list,
        /// while a null Rules stays null.
        /// </summary>
        public FormFlavour copy()
        {
            return (new FormFlavour
            {
                FlavourName = this.FlavourName,
                Id = this.Id,
                Created = this.Created,
                Modified = this.Modified,
                CreatedBy = this.CreatedBy,
                ModifiedBy = this.ModifiedBy,
                Alias = this.Alias,
                Fields = Fields != null ? this.Fields.Select(f => f.copy()).ToList() : new List<FieldFlavour>(),
                Rules = Rules != null ? Rules.Select(r => r.copy()).ToList() : null
            });
        }
    }
}
