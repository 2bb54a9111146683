/*
 * Runs each export verb through the command-line program against the server fixture and checks the
 * files it writes, mostly by reading them back with ogrinfo. Each test instance gets its own
 * temporary folder, and Dispose deletes it with everything in it. The helpers add the shared key,
 * environment and file arguments, export a dataset to CSV and return its lines, or create a new
 * dataset that copies the Trees definition under a new id and alias. The assertions depend on the
 * seeded Trees data: three records, their names and species, and one photo and one document on the
 * first tree.
 */
using System.Buffers.Binary;
using System.Text.Json.Nodes;

namespace lorledex.Tests;

/// <summary>
/// The six file exports run as a user does against the stand-in server, read back with ogrinfo.
/// </summary>
[Collection("server")]
public class ExportTests(PlatformServerFixture server) : IDisposable
{
    /// <summary>
    /// Id of the first seeded tree, looked for in exported rows, photo features and history lines.
    /// </summary>
    private const string FirstTree = "0a1b2c3d-0000-4000-8000-000000000001";
    /// <summary>
    /// Attachment ids; the photo is written under trees_photos and the document under
    /// trees_documents, each named by its id.
    /// </summary>
    private const string Photo = "a0000000-0000-4000-8000-000000000001";
    private const string Document = "a0000000-0000-4000-8000-000000000002";

    /// <summary>
    /// Created per instance, so output files from different tests don't collide.
    /// </summary>
    private readonly string _folder = Directory.CreateTempSubdirectory("lorledex-export-").FullName;

    public void Dispose() => Directory.Delete(_folder, true);

    /// <summary>
    /// The verb comes first, then the key, environment and target file, then the verb's own
    /// options. These are the same key and environment the Dataset helper sends to the HTTP API.
    /// </summary>
    private RunResult Run(string verb, string file, params string[] options) =>
        Lorledex.Run(server.Host, [verb, "-k", "key1", "-e", "env1", "-f", file, .. options]);

    /// <summary>
    /// Exports the dataset (default: the seeded Trees) to a CSV file and returns its lines.
    /// </summary>
    private string[] CsvOf(string dataset, params string[] options)
    {
        // A new GUID name on every call, so several exports in one test don't overwrite each
        // other.
        var file = Path.Combine(_folder, Guid.NewGuid() + ".csv");
        var run = Run("csvexport", file, ["-d", dataset, .. options]);
        // A failed export stops the test here, before it tries to read a file that may not exist.
        Assert.Equal(0, run.ExitCode);
        return File.ReadAllLines(file);
    }

    private string[] Csv(params string[] options) => CsvOf("Trees", options);

    private static string OgrInfo(string file) => Lorledex.Tool("ogrinfo", "-ro", "-al", "-q", file);

    /// <summary>
    /// Counts occurrences by splitting: "a,b,a" split on "a" gives three parts, so the result is 2.
    /// </summary>
    private static int Count(string text, string part) => text.Split(part).Length - 1;

    /// <summary>
    /// Makes a dataset with the fields of Trees that holds the given GeoJSON features, and returns
    /// its alias.
    /// </summary>
    private string Dataset(params string[] features)
    {
        using var client = new HttpClient { BaseAddress = new Uri($"http://{server.Host}/api/") };
        client.DefaultRequestHeaders.Add("x-api-key", "key1");
        // Single throws unless exactly one dataset in the payload has the alias Trees.
        var definition = JsonNode.Parse(client.GetStringAsync("feature-types/env1/feature-types").Result)!["payload"]!.AsArray()
            .Single(f => (string)f!["details"]!["alias"] == "Trees")!["details"]!;
        var id = Guid.NewGuid().ToString();
        // The copy gets a new id and the alias "trees" plus the id's first eight characters, so an
        // id starting "3f2a9c10-" gives "trees3f2a9c10".
        definition["_id"] = id;
        definition["alias"] = "trees" + id[..8];
        client.PostAsync("feature-types/env1/feature-types", new StringContent(definition.ToJsonString())).Result.EnsureSuccessStatusCode();
        // All the features are posted as one FeatureCollection to the new id's replicate create
        // endpoint. .Result blocks until the call finishes, and EnsureSuccessStatusCode fails the
        // test on an error status.
        client.PostAsync($"features-write/env1/feature-types/{id}/replicate/create",
            new StringContent($$"""{"type":"FeatureCollection","features":[{{string.Join(",", features)}}]}""")).Result.EnsureSuccessStatusCode();
        return (string)definition["alias"];
    }

    [Fact]
    public void APhotoWithoutAnIdIsLoggedAsFailedAndTheRestIsSaved()
    {
        // The photos array holds one null entry, so there is a photo with no id.
        var dataset = Dataset("""{"type":"Feature","geometry":{"type":"Point","coordinates":[151.2,-33.8]},"properties":{"f_name":"Bare","f_photos":[null]}}""");
        var file = Path.Combine(_folder, "bare.geojson");

        var run = Run("geojsonexport", file, "-d", dataset, "--photos");

        Assert.Contains($"Successfully saved dataset '{dataset}' to '{file}'", run.StdOut);
        // The export still reports success, and the null photo's log row has two empty columns
        // before False,False.
        Assert.Contains(",,False,False,", File.ReadAllText(Path.Combine(_folder, "bare_photos_LOG.CSV")));
    }

    [Fact]
    public void WholeNumberCoordinatesAndGeometryCollectionsArePacked()
    {
        // One point with whole-number coordinates, and one GeometryCollection wrapping a point;
        // the test only checks for a zero exit code and the package file.
        var dataset = Dataset(
            """{"type":"Feature","geometry":{"type":"Point","coordinates":[151,-34]},"properties":{"f_name":"Whole"}}""",
            """{"type":"Feature","geometry":{"type":"GeometryCollection","geometries":[{"type":"Point","coordinates":[151.5,-34.5]}]},"properties":{"f_name":"Pair"}}""");
        var package = Path.Combine(_folder, "odd.kpk");

        Assert.Equal(0, Run("kpkexport", package, "-d", dataset, "-i").ExitCode);
        Assert.True(File.Exists(package));
    }

    [Theory]
    [InlineData("csvexport", "csv")]
    [InlineData("tabexport", "tab")]
    [InlineData("shpexport", "shp")]
    [InlineData("kmlexport", "kml")]
    [InlineData("geojsonexport", "geojson")]
    [InlineData("gpkgexport", "gpkg")]
    public void VerbWritesTheDatasetToItsFormat(string verb, string extension)
    {
        var file = Path.Combine(_folder, "trees." + extension);
        var run = Run(verb, file, "-d", "Trees");
        Assert.Equal(0, run.ExitCode);
        Assert.Contains($"Successfully saved dataset 'Trees' to '{file}'", run.StdOut);

        var info = OgrInfo(file);
        // ogrinfo prints one "OGRFeature(" header per feature, so 3 means every seeded tree was
        // written.
        Assert.Equal(3, Count(info, "OGRFeature("));
        // "height (" matches whatever field type each format gives height.
        foreach (var value in new[] { "= Old fig", "= Gum", "= Young jacaranda", "= Eucalyptus", "= " + FirstTree, "species (String)", "height (" })
        {
            Assert.Contains(value, info);
        }
    }

    [Fact]
    public void PointShapefileTakesTheMultiPoints()
    {
        var source = Path.Combine(_folder, "posts.geojson");
        // Holds a line and a multipoint; only the multipoint is expected in the point shapefile.
        File.WriteAllText(source, """
            {"type":"FeatureCollection","features":[
             {"type":"Feature","geometry":{"type":"LineString","coordinates":[[150.1,-34.1],[150.2,-34.2]]},"properties":{"code":"B2"}},
             {"type":"Feature","geometry":{"type":"MultiPoint","coordinates":[[150.1,-34.1],[150.2,-34.2]]},"properties":{"code":"D4"}}]}
            """);
        // The GUID keeps the name new on each run, which the "new" import action requires.
        var dataset = "Posts " + Guid.NewGuid();
        Assert.Equal(0, Run("geojsonimport", source, "-d", dataset, "--action", "new").ExitCode);

        Assert.Equal(0, Run("shpexport", Path.Combine(_folder, "posts.shp"), "-d", dataset, "--excludesysfields").ExitCode);
        // The export writes "posts_point.shp" beside the requested "posts.shp" rather than the
        // requested name itself.
        Assert.Contains("code (String) = D4", OgrInfo(Path.Combine(_folder, "posts_point.shp")));
    }

    [Fact]
    public void ImportedDatasetGoesToOneShapefilePerGeometryType()
    {
        var source = Path.Combine(_folder, "sites.geojson");
        File.WriteAllText(source, """
            {"type":"FeatureCollection","features":[
             {"type":"Feature","geometry":{"type":"Point","coordinates":[150.1,-34.1]},"properties":{"code":"A1","count":3}},
             {"type":"Feature","geometry":{"type":"LineString","coordinates":[[150.1,-34.1],[150.2,-34.2]]},"properties":{"code":"B2","count":5}},
             {"type":"Feature","geometry":{"type":"Polygon","coordinates":[[[150,-34],[150.1,-34],[150.1,-34.1],[150,-34]]]},"properties":{"code":"C3","count":7}}]}
            """);
        var dataset = "Sites " + Guid.NewGuid();
        Assert.Equal(0, Run("geojsonimport", source, "-d", dataset, "--action", "new").ExitCode);

        var run = Run("shpexport", Path.Combine(_folder, "sites.shp"), "-d", dataset, "--excludesysfields");
        Assert.Equal(0, run.ExitCode);
        // Expects one file per geometry type, suffixed point, line or region, each holding only
        // its own feature. With --excludesysfields, _id is absent from all three.
        foreach (var (suffix, code, geometry) in new[] { ("point", "A1", "POINT"), ("line", "B2", "LINESTRING"), ("region", "C3", "POLYGON") })
        {
            var info = OgrInfo(Path.Combine(_folder, $"sites_{suffix}.shp"));
            Assert.Equal(1, Count(info, "OGRFeature("));
            Assert.Contains($"code (String) = {code}", info);
            Assert.Contains(geometry + " (", info);
            Assert.DoesNotContain("_id", info);
        }
    }

    [Fact]
    public void DatasetIsFoundByAliasIdOrQueryNameElseTheExportEndsWithExitOne()
    {
        // Found by dataset id: a header line plus three records gives 4 lines.
        Assert.Equal(4, CsvOf("6f1c2a60-0d1b-4f3e-9a51-3b7e2f1c0a01").Length);
        // "Figs" is found as a query name, and only the matching record is exported.
        Assert.Equal(["X,Y,name,height,species", "151.205,-33.871,Old fig,12.5,Fig"], CsvOf("Figs", "--excludesysfields"));

        var missing = Run("gpkgexport", Path.Combine(_folder, "none.gpkg"), "-d", "Nowhere");
        Assert.Equal(1, missing.ExitCode);
        Assert.Contains("dataset 'Nowhere' does not exist", missing.StdOut + missing.StdErr);
        // A missing dataset ends with exit code 1, and no output file is created.
        Assert.False(File.Exists(Path.Combine(_folder, "none.gpkg")));
    }

    [Fact]
    public void FieldsPickTheColumnsInTheirOrderAndAnUnknownFieldEndsWithExitOne()
    {
        // X and Y lead, then the fields in the order requested, including system fields such as
        // _id.
        Assert.Equal("X,Y,species,name,_id", Csv("--fields", "species", "name", "_id")[0]);

        var run = Run("csvexport", Path.Combine(_folder, "bad.csv"), "-d", "Trees", "--fields", "name", "girth");
        Assert.Equal(1, run.ExitCode);
        Assert.Contains("Field 'girth' does not exist in dataset 'Trees'", run.StdOut + run.StdErr);
    }

    [Fact]
    public void ListValueWritesTheUniqueTheDisplayOrBothValues()
    {
        Assert.Equal(["X,Y,name,species", "151.205,-33.871,Old fig,Fig"], Csv("--fields", "name", "species").Take(2));
        Assert.Equal(["X,Y,name,species", "151.205,-33.871,Old fig,Fig"], Csv("--fields", "name", "species", "--listvalue", "unique").Take(2));
        Assert.Equal(["X,Y,name,species", "151.205,-33.871,Old fig,Moreton Bay fig"], Csv("--fields", "name", "species", "--listvalue", "display").Take(2));
        // "both" keeps the unique value in species and adds species_Display_Value right after it.
        Assert.Equal(["X,Y,name,species,species_Display_Value", "151.205,-33.871,Old fig,Fig,Moreton Bay fig"], Csv("--fields", "name", "species", "--listvalue", "both").Take(2));
    }

    [Fact]
    public void SystemFieldsAreWrittenUnlessExcludedAndHistoryAddsTheTransactions()
    {
        // StartsWith leaves any columns after _parent_id unchecked.
        Assert.StartsWith("X,Y,name,height,species,_id,_created,_created_by,_modified,_modified_by,_sync_date,_parent_id", Csv()[0]);
        Assert.Equal("X,Y,name,height,species", Csv("--excludesysfields")[0]);

        var history = Csv("--history");
        Assert.EndsWith(",_trans_id,_changed,_changed_by,_change_type", history[0]);
        // The first tree's creation shows up as a history row ending in ",create".
        Assert.Contains(history, line => line.Contains(FirstTree) && line.EndsWith(",create"));
    }

    [Fact]
    public void PhotosWithTheirFooterAndDocumentsAreWrittenBesideTheExport()
    {
        var file = Path.Combine(_folder, "trees.geojson");
        Assert.Equal(0, Run("geojsonexport", file, "-d", "Trees", "--photos", "--documents").ExitCode);

        var photos = OgrInfo(Path.Combine(_folder, "trees_photos.geojson"));
        Assert.Equal(1, Count(photos, "OGRFeature("));
        Assert.Contains($"_fileName (String) = {Photo}.png", photos);
        Assert.Contains($"_id (String) = {FirstTree}", photos);
        // 200 by 180 with the footer; the footerless export below gives 200 by 100, so the footer
        // adds 80 rows of pixels.
        Assert.Equal((200, 180), PngSize(Path.Combine(_folder, "trees_photos", Photo + ".png")));
        Assert.Equal("Inspection note for tree 1.\n", File.ReadAllText(Path.Combine(_folder, "trees_documents", Document + ".plain")));
        Assert.Contains($"{Photo},True,False,", File.ReadAllText(Path.Combine(_folder, "trees_photos_LOG.CSV")));

        // A separate folder, so this export's trees_photos folder does not mix with the first one.
        var bare = Directory.CreateDirectory(Path.Combine(_folder, "nofooter")).FullName;
        Assert.Equal(0, Run("kmlexport", Path.Combine(bare, "trees.kml"), "-d", "Trees", "--photos", "--excludephotofooter").ExitCode);
        Assert.Equal((200, 100), PngSize(Path.Combine(bare, "trees_photos", Photo + ".png")));
        Assert.Contains($"{Photo}.png", OgrInfo(Path.Combine(bare, "trees_photos.kml")));
        // Without --documents, no documents folder is made.
        Assert.False(Directory.Exists(Path.Combine(bare, "trees_documents")));
    }

    /// <summary>
    /// A PNG starts with an 8-byte signature followed by the IHDR chunk's 4-byte length and 4-byte
    /// type. Width is therefore the big-endian 32-bit integer at offset 16, and height the one at
    /// offset 20.
    /// </summary>
    private static (int, int) PngSize(string file)
    {
        var bytes = File.ReadAllBytes(file);
        return (BinaryPrimitives.ReadInt32BigEndian(bytes.AsSpan(16)), BinaryPrimitives.ReadInt32BigEndian(bytes.AsSpan(20)));
    }
}
