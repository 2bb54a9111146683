namespace lorledex.inout;

using System;
using System.IO;
using System.Threading.Tasks;
using lorledex.helper;


public class AppPaths
{
    /// <summary>
    /// Per-user working folder for MBTiles output; DeleteMBTilesWorkingFolder clears everything
    /// beneath it.
    /// </summary>
    public static readonly string MBTilesWorkingFolder = Path.Combine(
       Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), @"Lorledex\MBTiles");

    /// <summary>
    /// GDAL tools are expected in a folder beside the application's base directory, one level up.
    /// </summary>
    public static readonly string GDALPath = Path.GetFullPath(Path.Combine(
           AppDomain.CurrentDomain.BaseDirectory, @"..\GDAL"));

    public static readonly string OGR2OGRExe = Path.GetFullPath(Path.Combine(GDALPath,  "ogr2ogr.exe"));

    public static readonly string OGRInfoExe = Path.GetFullPath(Path.Combine(GDALPath,  "ogrinfo.exe"));

    public static readonly string GDALTransformExe = Path.GetFullPath(Path.Combine(GDALPath,  "gdaltransform.exe"));

    public static async Task DeleteMBTilesWorkingFolder()
    {
       await FileHelper.DeleteAllAsync(MBTilesWorkingFolder);     
    }
}
