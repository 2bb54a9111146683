/*
 * Carries a symbol's drawing style in JSON under attribute-given keys such as fillStyle,
 * strokeStyle and lineWidth. Fill, width, shape type and icon are left out of the output when
 * null, and copy() yields an instance a caller can change freely.
 */
using System.Text.Json.Serialization;

namespace lorledex.api.Entities;

public class SymbolStyle
{
    #region [Properties]
    [JsonPropertyName("fillStyle")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? FillColour { get; set; }

    [JsonPropertyName("strokeStyle")]
    public string? OutlineColour { get; set; }

    [JsonPropertyName("lineWidth")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public int? OutlineWidth { get; set; }

    [JsonPropertyName("shape_type")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? ShapeType { get; set; }

    [JsonPropertyName("size")]
    public SymbolSize? SymbolSize { get; set; }

    [JsonPropertyName("icon")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? IconDataUrl { get; set; }
    #endregion

    /// <summary>
    /// Builds a new SymbolSize instead of sharing one, so resizing the copy leaves the original
    /// alone; a null size stays null.
    /// </summary>
    public SymbolStyle copy()
    {
        return new SymbolStyle() { 
            FillColour = this.FillColour,
            IconDataUrl = this.IconDataUrl,
            OutlineColour = this.OutlineColour,
            OutlineWidth = this.OutlineWidth,
            ShapeType = this.ShapeType,
            SymbolSize = this.SymbolSize == null
            ? null
            : new SymbolSize() { 
                Hieght = this.SymbolSize.Hieght,
                Width = this.SymbolSize.Width
            }
        };
    }
}
