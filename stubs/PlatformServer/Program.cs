// A stand-in for the platform's server, for running and testing lorledex here: it serves the
// endpoints that lorledex's jobs call, keeps everything in memory, and is filled at start from
// seed.json beside it. Start it with
//   dotnet run --project stubs/PlatformServer -- --urls http://127.0.0.1:5080
// and point lorledex at it with the environment variable LorledexHost=127.0.0.1:5080.
using System.Text.Json.Nodes;
using PlatformServer;

var builder = WebApplication.CreateBuilder(args);
if (string.IsNullOrEmpty(builder.Configuration["urls"]))
{
    builder.WebHost.UseUrls("http://127.0.0.1:5080");
}
builder.Logging.SetMinimumLevel(LogLevel.Warning);
var app = builder.Build();
var store = Store.Load(Path.Combine(AppContext.BaseDirectory, "seed.json"));

string Key(HttpContext c) => c.Request.Headers["x-api-key"].ToString();

// Every request needs a known API key; a failing request answers {"status","error"}.
app.Use(async (c, next) =>
{
    if (!store.Envs.Any(e => e.Key == Key(c)))
    {
        c.Response.StatusCode = 401;
        return;
    }
    try
    {
        await next();
    }
    catch (Exception ex) when (!c.Response.HasStarted)
    {
        c.Response.StatusCode = 400;
        await c.Response.WriteAsJsonAsync(new { status = 400, error = ex.Message });
    }
});

// Runs f on the environment named in the path, if the key may use it.
IResult With(HttpContext c, string env, Func<Env, IResult> f)
{
    lock (store)
    {
        var e = store.Envs.FirstOrDefault(x => x.Id == env && x.Key == Key(c));
        return e == null ? Results.NotFound() : f(e);
    }
}

IResult Json(JsonNode node) => Results.Text(node.ToJsonString(), "application/json");
IResult Ok(JsonNode payload) => Json(new JsonObject { ["status"] = 200, ["payload"] = payload });
JsonArray Clones(IEnumerable<JsonNode> items) => new JsonArray(items.Select(i => i.DeepClone()).ToArray());

// The upload: the multipart part of that name (else the first part), or the raw body.
async Task<JsonNode> Body(HttpContext c, string name)
{
    if (c.Request.HasFormContentType)
    {
        var form = await c.Request.ReadFormAsync();
        var file = form.Files.GetFile(name) ?? form.Files.FirstOrDefault();
        if (file != null)
        {
            return await JsonNode.ParseAsync(file.OpenReadStream());
        }
        return JsonNode.Parse(form.TryGetValue(name, out var value) ? value.ToString() : form.First().Value.ToString());
    }
    return await JsonNode.ParseAsync(c.Request.Body);
}

JsonObject Wrap(string ft, JsonObject details) => new JsonObject { ["feature_type_id"] = ft, ["details"] = details.DeepClone() };

JsonObject DatasetDefinition(Env e, string ft)
{
    var listIds = e.FeatureTypes[ft]["fields"]?.AsArray().Select(f => (string)f["list_id"]).Where(id => id != null).ToList() ?? new();
    return new JsonObject
    {
        ["featureType"] = Wrap(ft, e.FeatureTypes[ft]),
        ["lists"] = Clones(e.Lists.Where(l => listIds.Contains(l.Key)).Select(l => l.Value)),
        ["queries"] = Clones(e.Queries.Values.Where(q => (string)q["details"]["feature_type_id"] == ft))
    };
}

void SaveDatasetDefinition(Env e, JsonNode definition)
{
    var details = definition["featureType"]["details"].AsObject();
    e.FeatureTypes[(string)definition["featureType"]["feature_type_id"] ?? (string)details["_id"]] = (JsonObject)details.DeepClone();
    Store.Fill(e.Lists, definition["lists"], Store.ListId);
    Store.Fill(e.Queries, definition["queries"], Store.QueryId);
}

// A ProjectDefinitionWrapper: {"project": Project, "datasets": [the layers' dataset definitions]}.
JsonObject ProjectDefinition(Env e, JsonObject project) => new JsonObject
{
    ["project"] = project.DeepClone(),
    ["datasets"] = new JsonArray(project["map"]?["layers"]?.AsArray().Select(l => (string)l["layer_source"]?["feature_type_id"])
        .Where(ft => ft != null && e.FeatureTypes.ContainsKey(ft)).Distinct().Select(ft => (JsonNode)DatasetDefinition(e, ft)).ToArray() ?? [])
};

void SaveProjectDefinition(Env e, JsonNode definition)
{
    var project = definition["project"].AsObject();
    e.Projects[(string)project["_id"]] = (JsonObject)project.DeepClone();
}

// #1: the environments the key may use.
app.MapGet("/api/auth/api_key", (HttpContext c) => Ok(Clones(store.Envs.Where(e => e.Key == Key(c)).Select(e => e.Account))));

// #2-#5: dataset and project definitions.
app.MapGet("/api/packaging/{env}/packages/project/{projectId}", (HttpContext c, string env, string projectId) => With(c, env, e =>
    e.Projects.TryGetValue(projectId, out var project) ? Ok(ProjectDefinition(e, project)) : Results.NotFound()));
app.MapGet("/api/packaging/{env}/packages/{ft}", (HttpContext c, string env, string ft) => With(c, env, e =>
    e.FeatureTypes.ContainsKey(ft) ? Ok(DatasetDefinition(e, ft)) : Results.NotFound()));
app.MapPost("/api/packaging/{env}/packages/project", async (HttpContext c, string env) =>
{
    var body = await Body(c, "projectdefinition");
    return With(c, env, e => { SaveProjectDefinition(e, body); return Results.Ok(); });
});
app.MapPost("/api/packaging/{env}/packages", async (HttpContext c, string env) =>
{
    var body = await Body(c, "datasetdefinition");
    return With(c, env, e => { SaveDatasetDefinition(e, body); return Results.Ok(); });
});

// #6 projects, #13 queries, #15/#16 lists.
app.MapGet("/api/projects/{env}/projects", (HttpContext c, string env) => With(c, env, e => Ok(Clones(e.Projects.Values))));
app.MapGet("/api/queries/{env}/queries", (HttpContext c, string env) => With(c, env, e => Ok(Clones(e.Queries.Values))));
app.MapGet("/api/lists/{env}/lists", (HttpContext c, string env) => With(c, env, e => Ok(Clones(e.Lists.Values))));
app.MapGet("/api/lists/{env}/lists/{listId}", (HttpContext c, string env, string listId) => With(c, env, e => Ok(Clones(e.Lists.Where(l => l.Key == listId).Select(l => l.Value)))));

// #8, #11, #12: feature types, stored as sent.
app.MapGet("/api/feature-types/{env}/feature-types", (HttpContext c, string env) => With(c, env, e => Ok(new JsonArray(e.FeatureTypes.Select(f => (JsonNode)Wrap(f.Key, f.Value)).ToArray()))));
app.MapPost("/api/feature-types/{env}/feature-types", async (HttpContext c, string env) =>
{
    var body = (await Body(c, "featuretype")).AsObject();
    return With(c, env, e => { e.FeatureTypes[(string)body["_id"]] = body; return Results.Ok(); });
});
app.MapPut("/api/feature-types/{env}/feature-types/{ft}", async (HttpContext c, string env, string ft) =>
{
    var body = (await Body(c, "featuretype")).AsObject();
    return With(c, env, e => { e.FeatureTypes[ft] = body; return Results.Ok(); });
});

// #17-#21: attachments; details may come under "metadata" and are kept under "data".
app.MapGet("/api/attachments/{env}/attachments/api/{attId}", (HttpContext c, string env, string attId) => With(c, env, e =>
    e.Attachments.TryGetValue(attId, out var a) ? Ok(a.DeepClone()) : Results.NotFound()));
app.MapGet("/api/attachments/{env}/attachments", (HttpContext c, string env, string attachment_ids) => With(c, env, e =>
    Ok(Clones(attachment_ids.Split(',').Where(e.Attachments.ContainsKey).Select(id => e.Attachments[id])))));
app.MapPost("/api/attachments/{env}/attachments/metadata", async (HttpContext c, string env) =>
{
    var ids = (await Body(c, "attachment")).AsArray().Select(id => (string)id).ToList();
    return With(c, env, e => Ok(new JsonArray(ids.Where(e.Attachments.ContainsKey).Select(id =>
    {
        var a = (JsonObject)e.Attachments[id].DeepClone();
        a.Remove("attachment");
        return (JsonNode)a;
    }).ToArray())));
});
IResult SaveAttachment(Env e, string id, JsonObject a)
{
    if (a["metadata"] is JsonNode details)
    {
        a.Remove("metadata");
        a["data"] = details;
    }
    a["attachment_id"] = id ?? (string)a["attachment_id"];
    a["server_created"] ??= Store.Now();
    e.Attachments[(string)a["attachment_id"]] = a;
    return Results.Ok();
}
app.MapPost("/api/attachments/{env}/attachments", async (HttpContext c, string env) =>
{
    var body = (await Body(c, "attachment")).AsObject();
    return With(c, env, e => SaveAttachment(e, null, body));
});
app.MapPut("/api/attachments/{env}/attachments/{attId}", async (HttpContext c, string env, string attId) =>
{
    var body = (await Body(c, "attachment")).AsObject();
    return With(c, env, e => SaveAttachment(e, attId, body));
});

// #22-#29: feature reads, ordered by feature_id (history by feature_id, trans_id).
app.MapGet("/api/features-read/{env}/feature-types/{ft}/metadata", (HttpContext c, string env, string ft) => With(c, env, e =>
    Ok(new JsonObject { ["count"] = e.DataOf(ft).Records.Count })));
app.MapGet("/api/features-read/{env}/feature-types/{ft}/features/page/{offset:int}/{limit:int}", (HttpContext c, string env, string ft, int offset, int limit) => With(c, env, e =>
    Ok(Clones(e.DataOf(ft).Records.Values.Skip(offset).Take(limit)))));
app.MapGet("/api/features-read/{env}/feature-types/{ft}/features/page_id/{previousId}/{limit:int}", (HttpContext c, string env, string ft, string previousId, int limit) => With(c, env, e =>
    Ok(Clones(e.DataOf(ft).Records.Where(r => string.CompareOrdinal(r.Key, previousId) > 0).Select(r => r.Value).Take(limit)))));
app.MapPost("/api/features-read/{env}/{ft}/features/page/{offset:int}/{limit:int}/ast", async (HttpContext c, string env, string ft, int offset, int limit) =>
{
    var ast = await Body(c, "ast");
    return With(c, env, e => Ok(Clones(e.DataOf(ft).Records.Values.Where(r => Ast.Match(ast, r)).Skip(offset).Take(limit))));
});
bool After(JsonObject t, string previousId, long previousTransId) =>
    string.CompareOrdinal((string)t["feature_id"], previousId) is int c && (c > 0 || c == 0 && (long)t["trans_id"] > previousTransId);
app.MapGet("/api/features-read/{env}/feature-types/{ft}/trans/page/{offset:int}/{limit:int}", (HttpContext c, string env, string ft, int offset, int limit) => With(c, env, e =>
    Ok(Clones(e.DataOf(ft).History.Skip(offset).Take(limit)))));
app.MapGet("/api/features-read/{env}/feature-types/{ft}/trans/page_id/{previousId}/{previousTransId:long}/{limit:int}", (HttpContext c, string env, string ft, string previousId, long previousTransId, int limit) => With(c, env, e =>
    Ok(Clones(e.DataOf(ft).History.Where(t => After(t, previousId, previousTransId)).Take(limit)))));
app.MapPost("/api/features-read/{env}/{ft}/trans/page/{offset:int}/{limit:int}/ast", async (HttpContext c, string env, string ft, int offset, int limit) =>
{
    var ast = await Body(c, "ast");
    return With(c, env, e => Ok(Clones(e.DataOf(ft).History.Where(t => Ast.Match(ast, t)).Skip(offset).Take(limit))));
});
app.MapPost("/api/features-read/{env}/{ft}/trans/page_id/{previousId}/{previousTransId:long}/{limit:int}/ast", async (HttpContext c, string env, string ft, string previousId, long previousTransId, int limit) =>
{
    var ast = await Body(c, "ast");
    return With(c, env, e => Ok(Clones(e.DataOf(ft).History.Where(t => After(t, previousId, previousTransId) && Ast.Match(ast, t)).Take(limit))));
});

// #30-#36: feature writes; the refresh family answers with the import log (a bare array).
string[] modes = { "create", "append", "create_update", "append_update", "update", "update_delete" };
async Task<IResult> Write(HttpContext c, string env, string ft, string mode, string extField, string parentFt)
{
    var collection = await Body(c, "featurecollection");
    return With(c, env, e => Json(store.Write(e, ft, collection["features"].AsArray(), mode, extField, parentFt)));
}
Task<IResult> Refresh(HttpContext c, string env, string ft, string mode, string extField, string parentFt) => modes.Contains(mode)
    ? Write(c, env, ft, mode, extField, parentFt)
    : Task.FromResult(Results.BadRequest(new { status = 400, error = $"Unknown import mode '{mode}'" }));
app.MapPost("/api/features-write/{env}/feature-types/{ft}/replicate/{mode}", (HttpContext c, string env, string ft, string mode) => Write(c, env, ft, "replicate", null, null));
app.MapPost("/api/features-write/{env}/feature-types/{ft}/replicateandlink/{mode}/{parentFt}", (HttpContext c, string env, string ft, string mode, string parentFt) => Write(c, env, ft, "replicate", null, parentFt));
app.MapPost("/api/features-write/{env}/feature-types/{ft}/refresh/{mode}", (HttpContext c, string env, string ft, string mode) => Refresh(c, env, ft, mode, null, null));
app.MapPost("/api/features-write/{env}/feature-types/{ft}/refreshandlink/{mode}/{parentFt}", (HttpContext c, string env, string ft, string mode, string parentFt) => Refresh(c, env, ft, mode, null, parentFt));
app.MapPost("/api/features-write/{env}/feature-types/{ft}/refreshbyexternalid/{extFieldId}/{mode}", (HttpContext c, string env, string ft, string extFieldId, string mode) => Refresh(c, env, ft, mode, extFieldId, null));
app.MapPost("/api/features-write/{env}/feature-types/{ft}/refreshbyexternalidandlink/{extFieldId}/{mode}/{parentFt}", (HttpContext c, string env, string ft, string extFieldId, string mode, string parentFt) => Refresh(c, env, ft, mode, extFieldId, parentFt));
app.MapDelete("/api/features-write/{env}/feature-types/{ft}/features", (HttpContext c, string env, string ft) => With(c, env, e => { store.DeleteAll(e, ft); return Results.Ok(); }));

app.Run();
