/*
 * Symbol width and height, written to JSON under the short keys w and h.
 */
using System.Text.Json.Serialization;

namespace lorledex.api.Entities;

public class SymbolSize
{
    #region [Properties]
    [JsonPropertyName("w")]
    public double Width { get; set; }
    
    [JsonPropertyName("h")]
    public double Hieght { get; set; }
    #endregion
}
