/*
 * Holds a record count read from the JSON "count" property, which may be a number or a numeric
 * string such as "42".
 */
using System;
using System.Text.Json.Serialization;

namespace lorledex.entities
{
    internal class JsonPropertyAttribute : Attribute
    {
        public JsonPropertyAttribute()
        {
        }
    }

    public class RecordCountWrapper
    {
        [JsonNumberHandling(JsonNumberHandling.AllowReadingFromString)]
        [JsonPropertyName("count")]
        public int Count { get; set; }
    }
}
