/*
 * Holds file formats, import flags, import modes and import kinds. Each format member has a
 * Description, and most carry a FileExtension written without the dot. ImportFlags combine as
 * bits, and two of the flags carry the ImportMode they map to.
 */
using lorledex.entities.Attributes;
using System;
using System.ComponentModel;

namespace lorledex.entities.Enums
{
    public enum ImportExportFileType
    {
        [FileExtension("kpk")]
        [Description("Lorledex Package KPK")]
        Kpk,

        [FileExtension("tab")]
        [Description("MapInfo TAB file")]
        MapInfoTab,

        [FileExtension("shp")]
        [Description("ESRI Shapefile")]
        ShapeFile,

        [FileExtension("geojson")]
        [Description("GeoJSON")]
        GeoJSON,

        [FileExtension("csv")]
        [Description("CSV")]
        Csv,

        /// <summary>
        /// ListCSV has no FileExtension and shares the "CSV" description with Csv.
        /// </summary>
        [Description("CSV")]
        ListCSV,

        [FileExtension("kml")]
        [Description("KML")]
        Kml,

        [FileExtension("gpkg")]
        [Description("GeoPackage")]
        GeoPackage
    }

    /// <summary>
    /// The bit values 1, 2, 4 and 8 combine. For example, CreateNewRecords | UpdateRecordsById is
    /// 6, and None (0) means no flag is set.
    /// </summary>
    [Flags]
    public enum ImportFlags
    {
        None = 0,
        LinkToParent = 1,

        [ImportMode(entities.Enums.ImportMode.Create)]
        CreateNewRecords = 2,

        [ImportMode(entities.Enums.ImportMode.Update)]
        UpdateRecordsById = 4,

        CreateParent = 8
    }

    /// <summary>
    /// Modes named by lowercase Description codes; the ImportFlags attributes use only Create and
    /// Update.
    /// </summary>
    public enum ImportMode
    {
        [Description("create")]
        Create,

        [Description("update")]
        Update,

        [Description("create_update")]
        CreateUpdate
    }

    public enum ImportType
    {
        [Description("Create a new dataset")]
        New,

        [Description("Append records")]
        Append,

        [Description("Append and update records")]
        Refresh,

        [Description("Merge records by field")]
        Merge,

        /// <summary>
        /// The last four members have no description.
        /// </summary>
        Cancel,
        NewDefinition,
        Replicate,
        EnvironmentImport
    }
}
