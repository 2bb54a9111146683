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
    /// Elsewhere than on Windows the tools are found by name on the PATH (e.g. Debian's gdal-bin).
    /// </summary>
    public static readonly string GDALPath = Path.GetFullPath(Path.Combine(
           AppDomain.CurrentDomain.BaseDirectory, @"..\GDAL"));

    public static readonly string OGR2OGRExe = OperatingSystem.IsWindows() ? Path.GetFullPath(Path.Combine(GDALPath,  "ogr2ogr.exe")) : "ogr2ogr";

    public static readonly string OGRInfoExe = OperatingSystem.IsWindows() ? Path.GetFullPath(Path.Combine(GDALPath,  "ogrinfo.exe")) : "ogrinfo";

    public static readonly string GDALTransformExe = OperatingSystem.IsWindows() ? Path.GetFullPath(Path.Combine(GDALPath,  "gdaltransform.exe")) : "gdaltransform";

    public static async Task DeleteMBTilesWorkingFolder()
    {
       await FileHelper.DeleteAllAsync(MBTilesWorkingFolder);     
    }
}
