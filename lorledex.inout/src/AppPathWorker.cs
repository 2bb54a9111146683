/*
 * Clears an export target before it is rewritten: an existing file is first passed to
 * FileHelper.AwaitFile and then deleted, and the companion files sharing its folder and base name
 * are removed too. A non-.shp file is handled by the first block, which also removes the .map,
 * .dat, .id and .ind siblings of a .tab file. A .shp file skips that block and is handled by the
 * second, which also removes its .shx, .dbf, .prj and .cpg siblings.
 */
namespace lorledex.inout;

using System.IO;
using System.Threading.Tasks;
using lorledex.helper;

public class AppPathWorker
{
    public static async Task PrepareForExport(string filePath)
    {
        // Extensions are compared after ToLower, so "Roads.TAB" also counts as .tab and
        // "Roads.SHP" is kept for the second block.
        if (File.Exists(filePath) && !Path.GetExtension(filePath).ToLower().Equals(".shp"))
        {
            // The helper is awaited first, so File.Delete runs only after it has completed.
            await FileHelper.AwaitFile(filePath);

            File.Delete(filePath);

            if (Path.GetExtension(filePath).ToLower().Equals(".tab"))
            {
                // delete associated files created from MapInfo drivers
                var map = Path.Combine(Path.GetDirectoryName(filePath), Path.GetFileNameWithoutExtension(filePath) + ".map");
                // Siblings keep the folder and base name and swap the extension, e.g.
                // C:\out\roads.tab gives C:\out\roads.dat.
                var dat = Path.Combine(Path.GetDirectoryName(filePath), Path.GetFileNameWithoutExtension(filePath) + ".dat");
                var id = Path.Combine(Path.GetDirectoryName(filePath), Path.GetFileNameWithoutExtension(filePath) + ".id");
                var ind = Path.Combine(Path.GetDirectoryName(filePath), Path.GetFileNameWithoutExtension(filePath) + ".ind");

                await FileHelper.Delete(map);
                await FileHelper.Delete(dat);
                await FileHelper.Delete(id);
                await FileHelper.Delete(ind);
            }
        }

        // A shapefile is left to this block, which deletes it with its side files.
        if (File.Exists(filePath))
        {
            await FileHelper.AwaitFile(filePath);

            File.Delete(filePath);

            // For C:\out\parcels.shp this removes C:\out\parcels.shx, parcels.dbf, parcels.prj and
            // parcels.cpg.
            if (Path.GetExtension(filePath).ToLower().Equals(".shp"))
            {
                // delete associated files created from ShapeFile drivers
                var shx = Path.Combine(Path.GetDirectoryName(filePath), Path.GetFileNameWithoutExtension(filePath) + ".shx");
                var dbf = Path.Combine(Path.GetDirectoryName(filePath), Path.GetFileNameWithoutExtension(filePath) + ".dbf");
                var prj = Path.Combine(Path.GetDirectoryName(filePath), Path.GetFileNameWithoutExtension(filePath) + ".prj");
                var cpg = Path.Combine(Path.GetDirectoryName(filePath), Path.GetFileNameWithoutExtension(filePath) + ".cpg");

                await FileHelper.Delete(shx);
                await FileHelper.Delete(dbf);
                await FileHelper.Delete(prj);
                await FileHelper.Delete(cpg);
            }
        }
    }
}
