/*
 * Runs the built program's kpkexport and kpkimport against the server shared through the "server"
 * collection fixture. Each run either opens the produced package and reads its gzip-compressed
 * entries, or queries both environments over HTTP with each environment's API key and compares
 * what they return. The last test instead drives ImportWorker in process: DispatchProxy fakes
 * stand in for its data services, so it can see whether any call was made after a failure. Every
 * test writes its packages into its own temp folder, which Dispose deletes.
 */
using System.IO.Compression;
using System.Reflection;
using System.Text.Json.Nodes;
using lorledex.api.Entities;
using lorledex.api.Repositories;
using lorledex.entities.Base;
using lorledex.entities.Enums;
using lorledex.inout.Interfaces;
using lorledex.Workers.Import;
using Microsoft.Extensions.Logging.Abstractions;

namespace lorledex.Tests;

/// <summary>
/// kpkexport from the seeded env1 and kpkimport into the empty env2, run as a user does.
/// </summary>
[Collection("server")]
public class KpkTests(PlatformServerFixture server) : IDisposable
{
    /// <summary>
    /// Ids of the Trees dataset and one of its photo attachments in the seeded env1; the assertions
    /// expect both to keep these ids after import.
    /// </summary>
    private const string Trees = "6f1c2a60-0d1b-4f3e-9a51-3b7e2f1c0a01";
    private const string Photo = "a0000000-0000-4000-8000-000000000001";

    /// <summary>
    /// xUnit makes a new instance for each test, so each test gets a separate folder, and Dispose
    /// removes that folder with everything in it.
    /// </summary>
    private readonly string _folder = Directory.CreateTempSubdirectory("lorledex-kpk-").FullName;

    public void Dispose() => Directory.Delete(_folder, true);

    /// <summary>
    /// Blocks on the request and returns only the "payload" node of the JSON reply; GetStringAsync
    /// throws on a non-success status.
    /// </summary>
    private JsonNode Get(string key, string path)
    {
        using var client = new HttpClient();
        client.DefaultRequestHeaders.Add("x-api-key", key);
        return JsonNode.Parse(client.GetStringAsync($"http://{server.Host}{path}").Result)!["payload"]!;
    }

    /// <summary>
    /// Opens the package as a zip and gunzips the named entry to text. The ! means a missing entry
    /// fails here with an exception.
    /// </summary>
    private static string Entry(string package, string name)
    {
        using var zip = ZipFile.OpenRead(package);
        using var gzip = new GZipStream(zip.GetEntry(name)!.Open(), CompressionMode.Decompress);
        return new StreamReader(gzip).ReadToEnd();
    }

    [Fact]
    public void DatasetPackageWithDataImportsIntoAnotherEnvironment()
    {
        var package = Path.Combine(_folder, "trees.kpk");
        var export = Lorledex.Run(server.Host, "kpkexport", "-k", "key1", "-e", "env1", "-f", package, "-d", "Trees", "-i");
        Assert.Equal(0, export.ExitCode);
        using (var zip = ZipFile.OpenRead(package))
        {
            // The export's entry names use forward slashes, and the attachment sits under the
            // dataset id followed by _photos.
            Assert.Contains($"Photos/{Trees}_photos/{Photo}.json", zip.Entries.Select(e => e.FullName));
        }
        // The exported data entry must hold all three seeded trees.
        Assert.Equal(3, JsonNode.Parse(Entry(package, $"Data/{Trees}"))!["features"]!.AsArray().Count);

        var import = Lorledex.Run(server.Host, "kpkimport", "-k", "key2", "-e", "env2", "-f", package);
        Assert.Equal(0, import.ExitCode);
        // The dataset must reach env2 under the same id and with its alias.
        Assert.Equal("Trees", (string)Get("key2", "/api/feature-types/env2/feature-types").AsArray().Single(f => (string)f!["feature_type_id"] == Trees)!["details"]!["alias"]);
        // Both environments must list the same feature ids in the same order on the first page of
        // up to 1000.
        Assert.Equal(
            Get("key1", $"/api/features-read/env1/feature-types/{Trees}/features/page/0/1000").AsArray().Select(r => (string)r!["feature_id"]),
            Get("key2", $"/api/features-read/env2/feature-types/{Trees}/features/page/0/1000").AsArray().Select(r => (string)r!["feature_id"]));
        // The attachment's content must match byte for byte between the two environments.
        Assert.Equal((string)Get("key1", $"/api/attachments/env1/attachments/api/{Photo}")["attachment"],
                     (string)Get("key2", $"/api/attachments/env2/attachments/api/{Photo}")["attachment"]);
    }

    [Fact]
    public void ImportBringsADatasetThatCopiesValuesFromTheImportedOneInLine()
    {
        var package = Path.Combine(_folder, "trees.kpk");
        Assert.Equal(0, Lorledex.Run(server.Host, "kpkexport", "-k", "key1", "-e", "env1", "-f", package, "-d", "Trees", "-i").ExitCode);
        var copies = Guid.NewGuid().ToString();
        using (var client = new HttpClient())
        {
            client.DefaultRequestHeaders.Add("x-api-key", "key2");
            // The $$ raw string keeps single braces as literal JSON and interpolates only {{...}}.
            // The Copies field is declared text and takes its auto value from the Trees field
            // f_height.
            var definition = $$"""
                {"_id":"{{copies}}","alias":"Copies","fields":[{"id":"f_copy","field_name":"copy","data_type":"text","input_type":"text",
                 "input_options":{"autovalue_options":{"feature_type_id":"{{Trees}}","field_id":"f_height"} } }]}
                """;
            // Copies is created in env2 before the import, so the import meets an existing dataset
            // that depends on the one it brings in.
            client.PostAsync($"http://{server.Host}/api/feature-types/env2/feature-types", new StringContent(definition)).Result.EnsureSuccessStatusCode();
        }

        Assert.Equal(0, Lorledex.Run(server.Host, "kpkimport", "-k", "key2", "-e", "env2", "-f", package).ExitCode);

        var copy = Get("key2", "/api/feature-types/env2/feature-types").AsArray().Single(f => (string)f!["feature_type_id"] == copies)!["details"]!["fields"]![0]!;
        // After the import the copying field is expected to carry the number type rather than its
        // declared text.
        Assert.Equal("number", (string)copy["data_type"]);
    }

    [Fact]
    public void ProjectPackageHoldsTheProjectAndItsDatasetsAndUnknownNamesFail()
    {
        var package = Path.Combine(_folder, "project.kpk");
        var export = Lorledex.Run(server.Host, "kpkexport", "-k", "key1", "-e", "env1", "-f", package, "-p", "Street Trees");
        Assert.Equal(0, export.ExitCode);
        var project = JsonNode.Parse(Entry(package, "KpkFile"))!["project_definitions"]![0]!;
        Assert.Equal("Street Trees", (string)project["project"]!["alias"]);
        Assert.Equal(Trees, (string)project["datasets"]![0]!["featureType"]!["feature_type_id"]);

        // Both an unknown project and an unknown dataset must make the export exit with 1 and
        // print the named message.
        foreach (var (option, message) in new[] { ("-p", "project 'Nowhere' does not exist"), ("-d", "dataset 'Nowhere' does not exist") })
        {
            var run = Lorledex.Run(server.Host, "kpkexport", "-k", "key1", "-e", "env1", "-f", Path.Combine(_folder, "none.kpk"), option, "Nowhere");
            Assert.Equal(1, run.ExitCode);
            Assert.Contains(message, run.StdOut + run.StdErr);
        }
    }

    [Fact]
    public async Task AFailedCascadeStopsTheImportBeforeTheRecords()
    {
        var trees = new FeatureType { Id = Trees, Alias = "Trees", Fields = [new Field { Id = "f_height", DataType = "number" }] };
        var copies = new FeatureType { Id = "copies", Alias = "Copies", Fields = [new Field { Id = "f_copy", DataType = "text",
            InputOptions = new FieldInputOptions { AutovalueOptions = new AutovalueOptions { FeatureTypeId = Trees, FieldId = "f_height" } } }] };
        var replicated = false;
        // UpdateFeatureType succeeds only when its second argument is this very trees object; for
        // any other dataset it fails with "Copies not saved". Every other data call succeeds and
        // sets replicated.
        var data = Fake<IFeatureCollectionDataService>.With((m, a) => m.Name == "UpdateFeatureType"
            ? Task.FromResult(new SaveResult { Success = a![1] == trees, Message = "Copies not saved" })
            : Task.FromResult(new SaveResult { Success = replicated = true }));
        // Every profile call reports Copies as depending on the imported dataset.
        var profiles = Fake<IProfileDataService>.With((m, a) => Task.FromResult(new List<FeatureType> { copies }));
        var queries = Fake<IQueryDataService>.With((m, a) => Task.FromResult<List<Query>?>([]));
        var worker = new ImportWorker(NullLogger<ImportWorker>.Instance, data, queries, profiles, null!, new(profiles, null!), new(profiles, queries), new(profiles, data), new(profiles, data));

        var result = await worker.Import("env2", new KDataset(trees, "records.json"), ImportExportFileType.Kpk, ImportType.EnvironmentImport, ImportFlags.None);

        // The failed update of Copies must fail the import, and replicated staying false shows
        // that no other data call followed it.
        Assert.False(result.Success);
        Assert.Contains("Copies not saved", result.Message);
        Assert.False(replicated);
    }

    /// <summary>
    /// Builds an implementation of interface T at run time (DispatchProxy requires an interface),
    /// sending each call with its method and arguments to one delegate. Whatever the delegate
    /// returns must fit the called method's return type, or the call fails.
    /// </summary>
    public class Fake<T> : DispatchProxy
    {
        private Func<MethodInfo, object?[]?, object?> _on = null!;

        public static T With(Func<MethodInfo, object?[]?, object?> on)
        {
            // Create returns the proxy typed as T, so it is cast back to Fake<T> to set the
            // delegate before it is handed out.
            var fake = Create<T, Fake<T>>();
            ((Fake<T>)(object)fake!)._on = on;
            return fake;
        }

        protected override object? Invoke(MethodInfo? method, object?[]? args) => _on(method!, args);
    }
}
