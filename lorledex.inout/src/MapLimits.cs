namespace lorledex.inout;

/// <summary>
/// Used to specify the limits for a map. These are for properties in the map settings
/// </summary>
public static class MapLimits
{
    #region Public Members - Fields

    /// <summary>
    /// Minimum value for the zoom level property
    /// </summary>
    public const int MinZoomLevel = 1;

    /// <summary>
    /// Maximum value for the zoom level property
    /// </summary>
    public const int MaxZoomLevel = 23;

    #endregion
}
