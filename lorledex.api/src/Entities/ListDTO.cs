using System.Text.Json.Serialization;

namespace lorledex.api.Entities
{
    /// <summary>
    /// A list as the lists api sends it: a KList, whose item values are the values a list field
    /// allows.
    /// </summary>
    public class ListDTO : KList
    {
        [JsonIgnore]
        public List<string> Values => Items?.Select(i => i.Value).ToList() ?? new List<string>();
    }
}
