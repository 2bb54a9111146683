/*
 * Exercises the import and export helpers one rule at a time, each test on its own temp files,
 * with no server. Several tests stream a GeoJSON file through GeoJSONFeatureTransformer, sometimes
 * into GeoJSONFeatureWriter, and then check the written JSON with System.Text.Json. The others
 * call the EXIF, file-column, GDAL field-type, export-path, CSV, package and import-log workers
 * directly and check what they return. Tests that change process-wide state, such as the current
 * culture, restore it in a finally block.
 */
using System.IO.Compression;
using System.Text;
using System.Text.Json;
using lorledex.api.Entities;
using lorledex.inout;
using lorledex.inout.FileWorkers;
using lorledex.inout.NewtonsoftJson;

namespace lorledex.Tests;

public class InoutRuleTests
{
    /// <summary>
    /// Writes the text to a fresh, uniquely named .geojson file in the temp folder and returns its
    /// path. With an empty string it makes an empty file that a test then uses as an output target.
    /// </summary>
    private static string Temp(string json)
    {
        var file = Path.Combine(Path.GetTempPath(), $"inout_{Guid.NewGuid()}.geojson");
        File.WriteAllText(file, json);
        return file;
    }

    [Fact]
    public void TransformerGivesAFeatureWithoutPropertiesAnEmptyObjectAndKeepsATrailingBbox()
    {
        // The features array is followed by a bbox, so the transformer has to carry the bbox
        // through to the output after the last feature. The feature's null properties must come
        // back as an empty property set.
        var input = Temp("""{"type":"FeatureCollection","features":[{"type":"Feature","geometry":null,"properties":null}],"bbox":[1,2,3,4]}""");
        var output = Temp("");
        using (var transformer = new GeoJSONFeatureTransformer(input, output))
        {
            Assert.True(transformer.Next());
            Assert.Empty(transformer.CurrentFeature.PropertyNames);
            Assert.False(transformer.Next());
        }

        // The output is read only after the using block, because the transformer has to be
        // disposed to finish writing the file.
        Assert.Equal("[1,2,3,4]", JsonDocument.Parse(File.ReadAllText(output)).RootElement.GetProperty("bbox").GetRawText());
        File.Delete(input);
        File.Delete(output);
    }

    [Fact]
    public void TransformerFindsNoFeaturesInASingleFeature()
    {
        var input = Temp("""{"type":"Feature","geometry":{"type":"Point","coordinates":[1.5,2.5]},"properties":{"name":"a"}}""");
        // Next runs on a worker task so that a reader that never returns cannot block the test
        // run. Wait(10000) must return true within ten seconds, and the single Feature document
        // must then yield no features.
        var next = Task.Run(() =>
        {
            using var transformer = new GeoJSONFeatureTransformer(input);
            return transformer.Next();
        });

        Assert.True(next.Wait(10000));
        Assert.False(next.Result);
        File.Delete(input);
    }

    [Fact]
    public void FeatureWriterBoxesWholeNumberCoordinatesAndLeavesAGeometryCollectionUnboxed()
    {
        // The LineString has only whole-number coordinates on its first point, and the
        // GeometryCollection has no geometries to take a box from.
        var input = Temp("""
            {"type":"FeatureCollection","features":[
             {"type":"Feature","geometry":{"type":"LineString","coordinates":[[1,2],[3.5,0]]},"properties":{}},
             {"type":"Feature","geometry":{"type":"GeometryCollection","geometries":[]},"properties":{}}]}
            """);
        var output = Temp("");
        using (var transformer = new GeoJSONFeatureTransformer(input))
        using (var writer = new GeoJSONFeatureWriter(output) { WriteBBOXsIfMissing = true })
        {
            while (transformer.Next())
            {
                // AddFeature must accept every feature, including the one whose geometry gives no
                // box.
                Assert.True(writer.AddFeature(transformer.CurrentFeature.copy()));
            }
        }

        var features = JsonDocument.Parse(File.ReadAllText(output)).RootElement.GetProperty("features");
        // The box for (1,2) and (3.5,0) is [minX, minY, maxX, maxY] = [1, 0, 3.5, 2], so the whole
        // numbers 1, 2 and 0 must count alongside 3.5.
        Assert.Equal([1, 0, 3.5, 2], features[0].GetProperty("bbox").EnumerateArray().Select(c => c.GetDouble()));
        Assert.False(features[1].TryGetProperty("bbox", out _));
        File.Delete(input);
        File.Delete(output);
    }

    [Fact]
    public void RawGpsCoordinatesAreStoredWithoutTheirSign()
    {
        // Lets System.Drawing build a Bitmap on non-Windows hosts, where that library honours this
        // switch.
        AppContext.SetSwitch("System.Drawing.EnableUnixSupport", true);
        using var image = new System.Drawing.Bitmap(new MemoryStream(Convert.FromBase64String(
            "iVBORw0KGgoAAAANSUhEUgAAAAEAAAABCAYAAAAfFcSJAAAADUlEQVR42mP8z8BQDwAEhQGAhKmMIQAAAABJRU5ErkJggg==")));
        var metadata = new lorledex.inout.NewtonsoftJson.Entities.ImageMetadata { Raw = Newtonsoft.Json.Linq.JObject.Parse("""{"gps":{"Latitude":-33.5}}""") };

        // The raw metadata's gps Latitude of -33.5 is written into the image's property items.
        ExifWorker.AddImageMetaData(metadata, image);

        // The first four bytes of property item 2 must read 33500000, the value of 33.5 with the
        // minus sign dropped.
        Assert.Equal(33500000, BitConverter.ToInt32(image.GetPropertyItem(2)!.Value!, 0));
    }

    [Fact]
    public async Task ExtentIsReadAndReprojectedUnderACommaCulture()
    {
        var file = Temp("""{"type":"FeatureCollection","features":[{"type":"Feature","geometry":{"type":"Point","coordinates":[151.25,-33.75]},"properties":{}}]}""");
        var culture = System.Globalization.CultureInfo.CurrentCulture;
        // de-DE uses a comma as its decimal separator. Reading 151.25 under this culture shows
        // whether the extent is parsed independently of the current culture.
        System.Globalization.CultureInfo.CurrentCulture = new System.Globalization.CultureInfo("de-DE");
        try
        {
            var info = await new GeoJsonFileWorker().GetFileColumns(file);
            Assert.True(info.Success, info.Message);
            // With a single point the extent collapses, so XMin is its x of 151.25 and YMax its y
            // of -33.75.
            Assert.Equal((151.25, -33.75), (info.FeatureCollection.XMin, info.FeatureCollection.YMax));
        }
        finally
        {
            System.Globalization.CultureInfo.CurrentCulture = culture;
            File.Delete(file);
        }
    }

    [Fact]
    public async Task OgrTypesThatOgrinfoPrintsBecomeTheFieldTypes()
    {
        var file = Path.Combine(Path.GetTempPath(), $"ogr_types_{Guid.NewGuid()}.geojson");
        File.WriteAllText(file, """
            {"type":"FeatureCollection","features":[{"type":"Feature","geometry":{"type":"Point","coordinates":[151.2,-33.8]},
             "properties":{"count":5,"big":5000000000,"height":1.5,"name":"oak","alive":true,
                           "planted":"2024-01-02","seen":"2024-01-02T10:20:30","at":"10:20:30","tags":["a","b"]}}]}
            """);
        try
        {
            var info = await new GeoJsonFileWorker().GetFileColumns(file);
            Assert.True(info.Success, info.Message);

            // Maps each field's label to its (DataType, InputType) pair so that every property can
            // be checked by name.
            var fields = GDALWorker.CreateFeatureType("trees", info.FeatureCollection).Fields.ToDictionary(f => f.Label, f => (f.DataType, f.InputType));
            Assert.Equal(("int", "number"), fields["count"]);
            // 5000000000 is beyond the Int32 range, yet it is still expected to map to "int".
            Assert.Equal(("int", "number"), fields["big"]);
            Assert.Equal(("number", "number"), fields["height"]);
            Assert.Equal(("text", "text"), fields["name"]);
            Assert.Equal(("boolean", "boolean"), fields["alive"]);
            Assert.Equal(("date", "date"), fields["planted"]);
            Assert.Equal(("datetime", "datetime"), fields["seen"]);
            Assert.Equal(("time", "time"), fields["at"]);
            // The string array has no type of its own in the expected mapping, so it falls back to
            // text.
            Assert.Equal(("text", "text"), fields["tags"]);
        }
        finally
        {
            File.Delete(file);
        }
    }

    [Fact]
    public async Task PrepareForExportDeletesAShapefileWithItsSideFiles()
    {
        var folder = Directory.CreateTempSubdirectory("shp-").FullName;
        foreach (var ext in new[] { "shp", "shx", "dbf", "prj", "cpg" })
        {
            File.WriteAllText(Path.Combine(folder, "a." + ext), "");
        }

        // Only the .shp path is passed, and the four side files that share its base name must go
        // as well.
        await AppPathWorker.PrepareForExport(Path.Combine(folder, "a.shp"));

        Assert.Empty(Directory.GetFiles(folder));
        // Directory.Delete without recursion throws unless the folder is empty, so this line also
        // checks that no file was left behind.
        Directory.Delete(folder);
    }

    [Fact]
    public async Task CsvDateDetectionSplitsAtTheSeparatorReadsShortRowsAndCannotFailTheColumns()
    {
        var file = Path.Combine(Path.GetTempPath(), $"dates_{Guid.NewGuid()}.csv");
        try
        {
            // The Elm row has two values under a three-column header. Detection has to split on
            // the ";" passed in and read the short row, finding only planted as a date.
            File.WriteAllText(file, "name;planted;note\nElm;2021-07-15\nOak;2020-03-01;x\n");
            Assert.Equal([Tuple.Create("planted", "Date")], CsvWorker.FindDateFields(file, ";"));

            // A stray quote stops the date detection; the columns are still read.
            File.WriteAllText(file, "X,Y,name\n151.2,-33.87,6\" pole\n");
            // The unclosed quote in 6" pole is in the name column; GetFileColumns must still
            // succeed.
            var info = await new CsvFileWorker().GetFileColumns(file, "X", "Y");
            Assert.True(info.Success, info.Message);
        }
        finally
        {
            File.Delete(file);
        }
    }

    [Fact]
    public async Task PackageWrittenOnWindowsLoadsItsDataAndAttachmentFieldsWithUnderscores()
    {
        var kpk = Path.Combine(Path.GetTempPath(), $"windows_{Guid.NewGuid()}.kpk");
        using (var zip = ZipFile.Open(kpk, ZipArchiveMode.Create))
        {
            // The entry names use backslashes as Windows tools write them: a KpkFile, a data file,
            // a photo field's .data list and one attachment.
            foreach (var (name, text) in new[] { ("KpkFile", "{}"), (@"Data\trees", "{}"), (@"Photos\12_tree_photos.data", "[]"), (@"Photos\12_tree_photos\a.png", "png") })
            {
                // Each entry's content is gzip-compressed inside the zip, the same layering that
                // KpkTests.Entry unpacks.
                using var gzip = new GZipStream(zip.CreateEntry(name).Open(), CompressionMode.Compress);
                gzip.Write(Encoding.UTF8.GetBytes(text));
            }
        }
        // Each central directory header names Windows (0) as the host that made it.
        var bytes = File.ReadAllBytes(kpk);
        // Stopping at Length - 5 keeps both the four-byte read at i and the write at i + 5 inside
        // the array.
        for (var i = 0; i < bytes.Length - 5; i++)
        {
            if (BitConverter.ToUInt32(bytes, i) == 0x02014b50) bytes[i + 5] = 0;
        }
        File.WriteAllBytes(kpk, bytes);

        var worker = new KpkFileWorker();
        // Load and then ExtractAttachments run in that order, with the second using the package
        // the first returned.
        var package = await worker.Load(kpk, new Progress<string>());
        await worker.ExtractAttachments(kpk, package, new Progress<Tuple<AttachmentField, int, string>>());
        File.Delete(kpk);

        // Data\trees must be read as the trees file in a Data folder and come out as trees.json.
        Assert.Equal("trees.json", Path.GetFileName(Assert.Single(package.FeatureCollectionJsonFiles)));
        var field = Assert.Single(package.PhotoFields);
        // 12_tree_photos is split at its first underscore into the id 12 and the field name
        // tree_photos, which keeps its own underscore. The one a.png gives a count of 1.
        Assert.Equal(("12", "tree_photos", 1), (field.FeatureTypeId, field.FieldName, field.AttachmentCount));
        // Removes the folder the extraction created, found from the field's JSON file path.
        Directory.Delete(Path.GetDirectoryName(field.JsonFile)!, true);
    }

    [Fact]
    public void MergeAddsTheLogToEachFeatureAndCountsEachResult()
    {
        var features = Path.Combine(Path.GetTempPath(), $"features_{Guid.NewGuid()}.json");
        var log = Path.Combine(Path.GetTempPath(), $"import_log_{Guid.NewGuid()}.json");
        File.WriteAllText(features, """
            {"type":"FeatureCollection","features":[
             {"type":"Feature","geometry":{"type":"Point","coordinates":[1.5,2.5]},"properties":{"name":"a","_row_id":1}},
             {"type":"Feature","geometry":{"type":"Point","coordinates":[1.5,2.5]},"properties":{"name":"b","_row_id":2}},
             {"type":"Feature","geometry":{"type":"Point","coordinates":[1.5,2.5]},"properties":{"name":"c","_row_id":3}}]}
            """);
        // Row 1 has one log entry, row 2 has two, row 3 has none, and the last entry has no
        // _row_id at all.
        File.WriteAllText(log, """
            [{"_row_id":1,"_lorledex_id":"a1","_result":"created","_message":"ok"},
             {"_row_id":2,"_lorledex_id":"b1","_result":"updated","_link_result":"linked"},
             {"_row_id":2,"_lorledex_id":"b2","_result":"updated","_link_result":"linked"},
             {"_result":"failed","_message":"no row"}]
            """);
        try
        {
            // The features are joined to the log entries on _row_id.
            var result = ImportLogWorker.merge(features, log);

            var rows = JsonDocument.Parse(File.ReadAllText(result.JsonFeatureCollectionImportLogFilePath)).RootElement
                .GetProperty("features").EnumerateArray().Select(f => f.GetProperty("properties")).ToList();
            // A feature with several log entries repeats once per entry (b twice), and a feature
            // with none is still kept (c).
            Assert.Equal(new[] { "a", "b", "b", "c" }, rows.Select(p => p.GetProperty("name").GetString()));
            Assert.Equal(new[] { "a1", "b1", "b2" }, rows.Take(3).Select(p => p.GetProperty("_lorledex_id").GetString()));
            Assert.Equal("ok", rows[0].GetProperty("_message").GetString());
            // Row a's log entry has no _link_result, yet the merged row must hold it as an empty
            // string.
            Assert.Equal("", rows[0].GetProperty("_link_result").GetString());
            Assert.False(rows[3].TryGetProperty("_result", out _));

            var counts = result.AggregateDetails.Select(d => $"{d.ColumnName}:{d.ResultType}={d.ResultCount}").OrderBy(s => s);
            // Counts come from the log rather than the rows: the entry with no _row_id still adds
            // failed=1, and row 2's two entries give updated=2 and linked=2.
            Assert.Equal(new[] { "Link result:linked=2", "Result:created=1", "Result:failed=1", "Result:updated=2" }, counts);
        }
        finally
        {
            File.Delete(features);
            File.Delete(log);
        }
    }
}
