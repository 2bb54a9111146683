namespace lorledex.inout;

/// <summary>
/// Defaults used when an account map is not yet set.
/// </summary>
public static class MapDefaults
{
    #region Public Members - Fields

    /// <summary>
    /// Constant used when a map's minimum zoom level has not been set.
    /// </summary>
    public const int MinZoomLevel = 10;

    /// <summary>
    /// Constant used when a map's maximum zoom level has not been set.
    /// </summary>
    public const int MaxZoomLevel = 21;

    /// <summary>
    /// Constant used when a map's starting zoom level has not been set.
    /// </summary>
    public const int ZoomLevel = 15;

    /// <summary>
    /// Constant used when a map's center longitude has not been set.
    /// </summary>
    public const double CenterX = 153.027427;

    /// <summary>
    /// Constant used when a map's center latitude has not been set.
    /// </summary>
    public const double CenterY = -27.470298;

    #endregion
}
