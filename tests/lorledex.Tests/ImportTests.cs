/*
 * Runs each import verb through the command-line program against the server fixture, then reads
 * the resulting records back over the HTTP API and the action logs back with ogrinfo. Input writes
 * the rows as GeoJSON points and converts them with ogr2ogr when a driver is given, so every
 * format starts from the same data. Rows turns both server records and tuples into sorted "name
 * height age planted" strings, so they compare regardless of record order. Each instance works in
 * its own temporary folder, and NewName gives datasets a random suffix so the "new" action always
 * finds no existing dataset.
 */
using System.Globalization;
using System.Text.Json.Nodes;

namespace lorledex.Tests;

/// <summary>
/// The six file imports run as a user runs them against the stand-in server. The input files are
/// written as GeoJSON and turned into each format by ogr2ogr.
/// </summary>
[Collection("server")]
public class ImportTests(PlatformServerFixture server) : IDisposable
{
    /// <summary>
    /// The baseline rows; heights 12.5, 8 and 5.25 mix whole and fractional values.
    /// </summary>
    private static readonly (string Name, double Height, int Age, string Planted)[] Oak_Elm_Ash =
        [("Oak", 12.5, 40, "2020-03-01"), ("Elm", 8, 12, "2021-07-15"), ("Ash", 5.25, 7, "2019-11-30")];

    private readonly string _folder = Directory.CreateTempSubdirectory("lorledex-import-").FullName;

    public void Dispose() => Directory.Delete(_folder, true);

    /// <summary>
    /// The prefix plus the first eight hex digits of a hyphen-free GUID, so "csv" gives "csv"
    /// followed by eight characters.
    /// </summary>
    private static string NewName(string prefix) => prefix + Guid.NewGuid().ToString("N")[..8];

    /// <summary>
    /// Writes name.geojson with one point per row and, with a driver, turns it into name.ext.
    /// </summary>
    private string Input(string name, string driver, string ext, (string Name, double Height, int Age, string Planted)[] rows, params string[] extraProperties)
    {
        // Feature i sits at longitude 151.2 + i/100, giving 151.2, 151.21 and 151.22, written with
        // the invariant culture so the decimal point holds under any culture. ElementAtOrDefault
        // adds extraProperties[i] inside that feature's properties, or nothing when the array is
        // shorter.
        var geojson = GeoJson(name, rows.Select((r, i) => $$$"""
            {"type":"Feature","geometry":{"type":"Point","coordinates":[{{{(151.2 + i / 100.0).ToString(CultureInfo.InvariantCulture)}}},-33.87]},
             "properties":{"name":"{{{r.Name}}}","height":{{{r.Height.ToString(CultureInfo.InvariantCulture)}}},"age":{{{r.Age}}},"planted":"{{{r.Planted}}}"{{{extraProperties.ElementAtOrDefault(i)}}}}}
            """).ToArray());
        // Without a driver, the GeoJSON file itself is the input.
        if (driver == null)
        {
            return geojson;
        }
        var file = Path.Combine(_folder, name + "." + ext);
        // For CSV, GEOMETRY=AS_XY writes the points as X and Y columns, which the CSV import is
        // then told about with --longitudefieldname and --latitudefieldname.
        Lorledex.Tool("ogr2ogr", ["-f", driver, file, geojson, .. driver == "CSV" ? new[] { "-lco", "GEOMETRY=AS_XY" } : []]);
        return file;
    }

    private string GeoJson(string name, params string[] features)
    {
        var file = Path.Combine(_folder, name + ".geojson");
        File.WriteAllText(file, $$"""{"type":"FeatureCollection","features":[{{string.Join(",", features)}}]}""");
        return file;
    }

    private (int ExitCode, string Output) Run(params string[] args)
    {
        var run = Lorledex.Run(server.Host, [args[0], "-k", "key1", "-e", "env1", .. args[1..]]);
        // Stdout and stderr are joined, so message checks find the text on either stream.
        return (run.ExitCode, run.StdOut + run.StdErr);
    }

    private static JsonNode Get(HttpClient client, string url) => JsonNode.Parse(client.GetStringAsync(url).Result)!["payload"]!;

    /// <summary>
    /// The records the server holds in the dataset, or null when there is no such dataset.
    /// </summary>
    private JsonObject[] Records(string dataset)
    {
        using var client = new HttpClient { BaseAddress = new Uri($"http://{server.Host}/api/") };
        client.DefaultRequestHeaders.Add("x-api-key", "key1");
        // Looks up feature_type_id by alias. SingleOrDefault gives null when no dataset matches,
        // but throws if two share the alias.
        var id = Get(client, "feature-types/env1/feature-types").AsArray().SingleOrDefault(f => (string)f!["details"]!["alias"] == dataset)?["feature_type_id"];
        // A missing dataset returns null instead of throwing; the layer test relies on this with
        // Assert.Null.
        return id == null ? null : Get(client, $"features-read/env1/feature-types/{id}/features/page/0/1000").AsArray().Select(r => r!.AsObject()).ToArray();
    }

    /// <summary>
    /// Each record as "name height age planted", sorted; KML names its name column "Name" and
    /// keeps the date as text.
    /// </summary>
    private string[] Rows(string dataset) => Records(dataset).Select(r =>
    {
        var p = r["feature"]!["properties"]!.AsObject();
        // The name key is matched ignoring case, so a column named "Name" is found too.
        var name = p.First(x => x.Key.Equals("name", StringComparison.OrdinalIgnoreCase)).Value;
        // Slashes in planted become dashes, so "2020/03/01" compares equal to the tuple's
        // "2020-03-01". Height is printed with the invariant culture, so 12.5 stays "12.5".
        return $"{name} {((double)p["height"]!).ToString(CultureInfo.InvariantCulture)} {(int)p["age"]!} {((string)p["planted"]!).Replace('/', '-')}";
    }).Order().ToArray();

    private static string[] Rows((string Name, double Height, int Age, string Planted)[] rows) =>
        rows.Select(r => $"{r.Name} {r.Height.ToString(CultureInfo.InvariantCulture)} {r.Age} {r.Planted}").Order().ToArray();

    /// <summary>
    /// The _result of each row of an import action log file, in row order.
    /// </summary>
    private static string[] Results(string log) => Lorledex.Tool("ogrinfo", "-ro", "-al", "-q", log).Split('\n')
        .Where(l => l.Trim().StartsWith("_result (String) =")).Select(l => l.Split('=')[1].Trim()).ToArray();

    [Fact]
    public void AColumnWhoseNameHasASpaceIsConvertedToItsTypeAsTheOthersAre()
    {
        var file = Path.Combine(_folder, "spaced.csv");
        // The column "planted on" has a space in its name; both columns hold the same date,
        // 01/03/2020.
        File.WriteAllText(file, "X,Y,planted,planted on\n151.2,-33.87,01/03/2020,01/03/2020\n");
        var dataset = NewName("spaced");

        var (exitCode, output) = Run("csvimport", "-f", file, "-d", dataset, "--action", "new", "--longitudefieldname", "X", "--latitudefieldname", "Y", "--excludelogfile");

        Assert.True(exitCode == 0, output);
        var properties = Records(dataset).Single()["feature"]!["properties"]!;
        // The spaced column is stored as "plantedon" and must end up with the same converted value
        // as planted.
        Assert.Equal((string)properties["planted"], (string)properties["plantedon"]);
    }

    [Theory]
    [InlineData("csvimport", "CSV", "csv", "--longitudefieldname X --latitudefieldname Y")]
    [InlineData("tabimport", "MapInfo File", "tab", "")]
    [InlineData("shpimport", "ESRI Shapefile", "shp", "")]
    [InlineData("kmlimport", "KML", "kml", "--layername trees")]
    [InlineData("geojsonimport", null, "geojson", "")]
    [InlineData("gpkgimport", "GPKG", "gpkg", "")]
    public void EachVerbBringsItsFileIntoANewDatasetAndLogsEachRowBesideIt(string verb, string driver, string ext, string options)
    {
        var file = Input("trees", driver, ext, Oak_Elm_Ash);
        var dataset = NewName(ext);

        // The per-format options are split on spaces; an empty string adds no arguments.
        var (exitCode, output) = Run([verb, "-f", file, "-d", dataset, "--action", "new", .. options.Split(' ', StringSplitOptions.RemoveEmptyEntries)]);

        Assert.True(exitCode == 0, output);
        Assert.Equal(Rows(Oak_Elm_Ash), Rows(dataset));
        // The log goes beside the input as "<dataset>_import_log.<ext>". For shapefiles, "_point"
        // is added because each geometry type gets its own log file.
        var log = Path.Combine(_folder, $"{dataset}_import_log{(ext == "shp" ? "_point" : "")}.{ext}");
        Assert.Equal(["created", "created", "created"], Results(log));
    }

    [Fact]
    public void ShapefileImportLogsEachRowInTheFileOfItsGeometryTypeOnly()
    {
        var dataset = NewName("shp");
        Assert.Equal(0, Run("shpimport", "-f", Input("trees", "ESRI Shapefile", "shp", Oak_Elm_Ash), "-d", dataset, "--action", "new").Item1);

        Assert.Equal(3, Results(Path.Combine(_folder, $"{dataset}_import_log_point.shp")).Length);
        // Every row is a point, so the line log yields no results.
        Assert.Empty(Results(Path.Combine(_folder, $"{dataset}_import_log_line.shp")));
    }

    [Fact]
    public void EachActionChangesTheRecordsAsItSays()
    {
        var dataset = NewName("actions");
        var log = Path.Combine(_folder, $"{dataset}_import_log.geojson");
        // Every import into this dataset writes to the same log path, so each call returns only
        // that run's results.
        string[] Import(string action, (string, double, int, string)[] rows, params string[] options)
        {
            var (exitCode, output) = Run(["geojsonimport", "-f", Input(action, null, null, rows), "-d", dataset, "--action", action, .. options]);
            Assert.True(exitCode == 0, output);
            return Results(log);
        }

        // Only the first row, Oak, gets a "note" property, which the later updates must leave
        // alone.
        Assert.Equal(0, Run("geojsonimport", "-f", Input("new", null, null, Oak_Elm_Ash, ""","note":"kept" """), "-d", dataset, "--action", "new", "--checklistvalues").ExitCode);
        // Matched on name: Oak is found and updated, while Pine has no match and is created.
        Assert.Equal(["updated", "created"], Import("append_update", [("Oak", 20, 41, "2020-03-02"), ("Pine", 3, 1, "2022-01-01")], "--uif", "name"));
        Assert.Equal(Rows([("Oak", 20, 41, "2020-03-02"), ("Elm", 8, 12, "2021-07-15"), ("Ash", 5.25, 7, "2019-11-30"), ("Pine", 3, 1, "2022-01-01")]), Rows(dataset));

        // update_matching updates Oak, but skips Birch rather than creating it.
        Assert.Equal(["updated", "skipped"], Import("update_matching", [("Oak", 30, 42, "2020-03-03"), ("Birch", 1, 1, "2023-01-01")], "--uif", "name"));
        Assert.Equal(Rows([("Oak", 30, 42, "2020-03-03"), ("Elm", 8, 12, "2021-07-15"), ("Ash", 5.25, 7, "2019-11-30"), ("Pine", 3, 1, "2022-01-01")]), Rows(dataset));
        // A field that the files don't carry keeps its value.
        Assert.Equal("kept", (string)Records(dataset).Single(r => (string)r["feature"]!["properties"]!["name"] == "Oak")["feature"]!["properties"]!["note"]);

        // Only the nominated field changes.
        Assert.Equal(["updated", "updated", "updated"], Import("update_nominated", Oak_Elm_Ash, "--uif", "name", "--fields", "height"));
        // Only height changes, so Oak goes back to 12.5 while age 42 and planted 2020-03-03 from
        // the step before remain.
        Assert.Equal(Rows([("Oak", 12.5, 42, "2020-03-03"), ("Elm", 8, 12, "2021-07-15"), ("Ash", 5.25, 7, "2019-11-30"), ("Pine", 3, 1, "2022-01-01")]), Rows(dataset));

        // GDAL warns of the out-of-range integer in a column the dataset lacks; a warning fails nothing.
        var birch = Input("append", null, null, [("Birch", 1, 1, "2023-01-01")], ""","big":99999999999999999999999""");
        Assert.Equal(0, Run("geojsonimport", "-f", birch, "-d", dataset, "--action", "append").ExitCode);
        // Only the appended Birch row is logged, and the dataset grows from four records to five.
        Assert.Equal(["created"], Results(log));
        Assert.Equal(5, Records(dataset).Length);

        // Replace logs every row as created and leaves just the three rows of the file.
        Assert.Equal(["created", "created", "created"], Import("replace", Oak_Elm_Ash));
        Assert.Equal(Rows(Oak_Elm_Ash), Rows(dataset));

        // A child dataset, appended to with --parentlink, its log put in --logfolder under --logfilename.
        var oak = (string)Records(dataset).Single(r => (string)r["feature"]!["properties"]!["name"] == "Oak")["feature_id"];
        var child = NewName("child");
        var nests = Input("nests", null, null, [("Nest", 1, 1, "2024-01-01")], $""","_parent_id":"{oak}" """);
        var logs = Directory.CreateDirectory(Path.Combine(_folder, "logs")).FullName;
        // The first import creates the child dataset without a log. The second appends the same
        // row with --parentlink pointing at the trees dataset.
        Assert.Equal(0, Run("geojsonimport", "-f", nests, "-d", child, "--action", "new", "--excludelogfile").ExitCode);
        Assert.Equal(0, Run("geojsonimport", "-f", nests, "-d", child, "--action", "append", "--parentlink", dataset, "--logfolder", logs, "--logfilename", "nests").ExitCode);
        // The first nest has no parent and the appended one links to Oak; Order puts the null
        // first.
        Assert.Equal(new[] { null, oak }, Records(child).Select(r => (string)r["parent_id"]).Order());
        Assert.Equal(["created"], Results(Path.Combine(logs, "nests.geojson")));
        // The log was written to the given folder and name, and not beside the input.
        Assert.False(File.Exists(Path.Combine(_folder, $"{child}_import_log.geojson")));
    }

    [Fact]
    public void ChecksStopTheImportWithTheirMessageAndExitCodeOne()
    {
        var file = Input("trees", null, null, Oak_Elm_Ash);
        var colours = GeoJson("colours", """{"type":"Feature","geometry":{"type":"Point","coordinates":[1,2]},"properties":{"colour":"red"}}""");
        // In order, the cases cover: a new action on an existing dataset; an append to a missing
        // one; a file sharing no field with Trees; a unique id field missing from the file;
        // planted, which is in the file but not in Trees; a missing file; and a CSV given no
        // coordinate columns.
        var cases = new (string[] Args, string Message)[]
        {
            (["geojsonimport", "-f", file, "-d", "Trees", "--action", "new"], "import action is 'new' but dataset 'Trees' already exists. Use --action=replace to replace all the records in an existing dataset"),
            (["geojsonimport", "-f", file, "-d", "Nowhere", "--action", "append"], "import action is 'append' but dataset 'Nowhere' does not exist"),
            (["geojsonimport", "-f", colours, "-d", "Trees", "--action", "append"], $"no matching fields between dataset 'Trees' and file '{colours}'"),
            (["geojsonimport", "-f", file, "-d", "Trees", "--action", "append_update", "--uif", "bogus"], $"Unique id field 'bogus' does not exist in file '{file}'"),
            (["geojsonimport", "-f", file, "-d", "Trees", "--action", "append_update", "--uif", "planted"], "Unique Id field 'planted' does not exist in dataset 'Trees'"),
            (["geojsonimport", "-f", Path.Combine(_folder, "none.geojson"), "-d", "Trees", "--action", "append"], $"Failed to read geojson file '{Path.Combine(_folder, "none.geojson")}'"),
            (["csvimport", "-f", Input("trees", "CSV", "csv", Oak_Elm_Ash), "-d", NewName("csv"), "--action", "new"], "Longitude and latitude must be specified for new and appended CSV datasets"),
        };
        foreach (var (args, message) in cases)
        {
            var (exitCode, output) = Run(args);
            Assert.Equal(1, exitCode);
            Assert.Contains(message, output);
        }
        // Trees still holds its three records, so none of the failed runs wrote anything.
        Assert.Equal(3, Records("Trees").Length);
    }

    [Fact]
    public void ListValuesNotInTheFieldsListAreReported()
    {
        // No name matches a record, so Trees stays as it is.
        var file = Input("species", null, null, [("Nobody", 1, 1, "2020-01-01"), ("Nobody else", 1, 1, "2020-01-01")], ""","species":"Fig" """, ""","species":"Oak" """);

        var (exitCode, output) = Run("geojsonimport", "-f", file, "-d", "Trees", "--action", "update_matching", "--uif", "name", "--checklistvalues", "--excludelogfile");

        Assert.True(exitCode == 0, output);
        Assert.Contains("The following values for field 'species' are not in its associated list:", output);
        Assert.Contains("'Oak'", output);
        Assert.DoesNotContain("'Fig'", output);
    }

    [Fact]
    public void WithoutLayerNameSeveralLayersAreListedAndNothingImported()
    {
        // A GeoPackage with a layer named "first"; ogr2ogr -update then adds a second layer named
        // "second".
        var file = Input("first", "GPKG", "gpkg", Oak_Elm_Ash);
        Lorledex.Tool("ogr2ogr", "-update", "-nln", "second", file, Input("second", null, null, [("Pine", 3, 1, "2022-01-01")]));
        var dataset = NewName("layers");

        var (exitCode, output) = Run("gpkgimport", "-f", file, "-d", dataset, "--action", "new");
        // Finding several layers still exits with 0, even though nothing is imported.
        Assert.True(exitCode == 0, output);
        Assert.Contains("2 layers found...", output);
        Assert.Contains("first (Point)", output);
        Assert.Contains("second (Point)", output);
        // Records is null because the dataset was never created.
        Assert.Null(Records(dataset));

        // Naming the layer imports that layer's single row.
        Assert.Equal(0, Run("gpkgimport", "-f", file, "-d", dataset, "--action", "new", "--layername", "second").ExitCode);
        Assert.Equal(Rows([("Pine", 3, 1, "2022-01-01")]), Rows(dataset));
    }
}
