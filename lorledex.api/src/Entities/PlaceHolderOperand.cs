using System;
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace lorledex.api.Entities
{
    /// <summary>
    /// Represents a named placeholder with parameters and a time zone offset, and it has no
    /// parsable form.
    /// </summary>
    public class PlaceHolderOperand : Operand
    {
        public PlaceHolderOperand()
        {
            this.Type = "placeholder";
        }

        [JsonPropertyName("name")]
        public string Name { get; set; }

        [JsonPropertyName("parameters")]
        public object[] Parameters { get; set; }

        [JsonPropertyName("time_zone_offset")]
        public double TimeZoneOffset { get; set; }

        public override Operand copy()
        {
            // Parameters is copied by reference, so both instances share one array.
            return new PlaceHolderOperand()
            {
                Type = this.Type,
                Name = this.Name,
                Parameters = this.Parameters,
                TimeZoneOffset = this.TimeZoneOffset
            };
        }
        /// <summary>
        /// Throws on every call, so ToParsableString fails for any expression that contains a
        /// placeholder.
        /// </summary>
        public override string ToParsableString(List<Field> fields)
        {
            throw new ArgumentException("Placeholder operands are not valid for parsing calculations");
        }
    }
}
