/*
 * Holds two optional flags about default values, serialized as use_default_if_invisible and
 * from_another_record.
 */
using lorledex.entities.Base;
using lorledex.entities.Enums;
using lorledex.entities.Interfaces;
using System.Text.Json.Serialization;

namespace lorledex.api.Entities
{
    public class DefaultValueOptions
    {
        [JsonPropertyName("use_default_if_invisible")]
        public bool? UseDefaultIfInvisible { get; set; }
        [JsonPropertyName("from_another_record")]
        public bool? FromAnotherRecord { get; set; }

        /// <summary>
        /// The nullable flags are copied as they are, so an unset flag stays null in the copy
        /// rather than becoming false.
        /// </summary>
        public DefaultValueOptions copy()
        {
            return new DefaultValueOptions()
            {
                UseDefaultIfInvisible = this.UseDefaultIfInvisible,
                FromAnotherRecord = this.FromAnotherRecord
            };
        }

    }
}
