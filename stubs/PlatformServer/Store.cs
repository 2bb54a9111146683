using System.Text.Json.Nodes;

namespace PlatformServer
{
    /// <summary>
    /// One environment (account) and everything the platform keeps for it, in memory.
    /// </summary>
    public class Env
    {
        public string Key;
        public JsonObject Account;
        public Dictionary<string, JsonObject> FeatureTypes = new();
        public Dictionary<string, Dataset> Data = new();
        public Dictionary<string, JsonObject> Lists = new(), Queries = new(), Projects = new(), Attachments = new();

        public string Id => (string)Account["account_id"];
        public string User => (string)Account["api_alias"];
        public Dataset DataOf(string ft) => Data.TryGetValue(ft, out var d) ? d : Data[ft] = new Dataset();
    }

    /// <summary>
    /// The features of one feature type, ordered by feature id, and their transaction history.
    /// </summary>
    public class Dataset
    {
        public SortedDictionary<string, JsonObject> Records = new(StringComparer.Ordinal);
        public List<JsonObject> Trans = new();

        /// <summary>
        /// The history ordered by (feature_id, trans_id), the order its pages are read in.
        /// </summary>
        public IEnumerable<JsonObject> History => Trans.OrderBy(t => (string)t["feature_id"], StringComparer.Ordinal).ThenBy(t => (long)t["trans_id"]);
    }

    /// <summary>
    /// The environments, filled from the seed file, and the writes that change them.
    /// </summary>
    public class Store
    {
        /// <summary>
        /// Properties that say how to write a row, or that the record itself carries; never stored
        /// among the feature's properties.
        /// </summary>
        static readonly string[] SystemProperties = { "_row_id", "_deleted", "_parent_id", "_parent_table", "_created", "_created_by", "_modified", "_modified_by", "_sync_date", "_trans_id", "_changed", "_changed_by", "_change_type" };
        static readonly string[] Audit = { "created", "created_by", "modified", "modified_by", "sync_date" };

        public readonly List<Env> Envs = new();
        long _transId;

        public static string Now() => DateTime.UtcNow.ToString("yyyy-MM-dd'T'HH:mm:ss.fff'Z'");

        public static Store Load(string path)
        {
            var store = new Store();
            foreach (JsonObject s in JsonNode.Parse(File.ReadAllText(path))["environments"].AsArray())
            {
                var env = new Env { Key = (string)s["api_key"], Account = s["account"].AsObject() };
                store.Envs.Add(env);
                foreach (JsonObject ft in s["feature_types"]?.AsArray() ?? new JsonArray())
                {
                    env.FeatureTypes[(string)ft["_id"]] = (JsonObject)ft.DeepClone();
                }
                foreach (var (ft, features) in s["features"]?.AsObject() ?? new JsonObject())
                {
                    store.Write(env, ft, features.AsArray(), "replicate", null, null);
                }
                Fill(env.Lists, s["lists"], ListId);
                Fill(env.Queries, s["queries"], QueryId);
                Fill(env.Projects, s["projects"], p => (string)p["_id"]);
                Fill(env.Attachments, s["attachments"], a => (string)a["attachment_id"]);
            }
            return store;
        }

        /// <summary>
        /// Adds or replaces each item of the array under its id.
        /// </summary>
        public static void Fill(Dictionary<string, JsonObject> items, JsonNode array, Func<JsonNode, string> id)
        {
            foreach (JsonObject item in array?.AsArray() ?? new JsonArray())
            {
                items[id(item)] = (JsonObject)item.DeepClone();
            }
        }

        /// <summary>
        /// Writes the features of a GeoJSON feature collection into a feature type and returns the
        /// import log, one row per feature. Mode is an import mode (create|append,
        /// create_update|append_update, update, update_delete) or "replicate", which keeps the
        /// incoming ids and audit fields. Rows match on _id, or on the property extField when given.
        /// With parentFt each written record is linked to properties._parent_id in that feature type.
        /// </summary>
        public JsonArray Write(Env env, string ft, JsonArray features, string mode, string extField, string parentFt)
        {
            var data = env.DataOf(ft);
            var log = new JsonArray();
            int n = 0;
            foreach (JsonObject feature in features)
            {
                n++;
                var incoming = feature["properties"] as JsonObject ?? new JsonObject();
                var props = (JsonObject)incoming.DeepClone();
                foreach (var name in SystemProperties)
                {
                    props.Remove(name);
                }
                string matchId = null;
                if (extField != null)
                {
                    var key = incoming[extField]?.ToString();
                    matchId = key == null ? null : (string)data.Records.Values.FirstOrDefault(r => Props(r)[extField]?.ToString() == key)?["feature_id"];
                }
                else if (incoming["_id"]?.ToString() is string id && data.Records.ContainsKey(id))
                {
                    matchId = id;
                }

                string resultId = null, result, message = "";
                switch (mode)
                {
                    case "replicate":
                        result = data.Records.ContainsKey(incoming["_id"]?.ToString() ?? "") ? "updated" : "created";
                        resultId = Put(env, data, incoming["_id"]?.ToString() ?? Guid.NewGuid().ToString(), feature["geometry"], props, incoming, parentFt, true);
                        break;
                    case "create":
                    case "append":
                        resultId = Put(env, data, Guid.NewGuid().ToString(), feature["geometry"], props, incoming, parentFt, false);
                        result = "created";
                        break;
                    case "create_update":
                    case "append_update":
                        resultId = Put(env, data, matchId ?? Guid.NewGuid().ToString(), feature["geometry"], matchId == null ? props : Merge(data.Records[matchId], props), incoming, parentFt, false);
                        result = matchId == null ? "created" : "updated";
                        break;
                    case "update":
                        if (matchId != null)
                        {
                            resultId = Put(env, data, matchId, feature["geometry"], Merge(data.Records[matchId], props), incoming, parentFt, false);
                        }
                        result = matchId == null ? "skipped" : "updated";
                        break;
                    default:
                        // update_delete: merges the given properties into the match, or deletes it.
                        if (matchId == null)
                        {
                            result = "skipped";
                        }
                        else if (incoming["_deleted"]?.ToString().ToLowerInvariant() is "true" or "1")
                        {
                            var old = data.Records[matchId];
                            data.Records.Remove(matchId);
                            AddTrans(env, data, old, "delete");
                            resultId = matchId;
                            result = "deleted";
                        }
                        else
                        {
                            resultId = Put(env, data, matchId, feature["geometry"], Merge(data.Records[matchId], props), incoming, parentFt, false);
                            result = "updated";
                        }
                        break;
                }
                if (matchId == null && result == "skipped")
                {
                    message = "No matching record";
                }

                var row = new JsonObject { ["_row_id"] = incoming["_row_id"]?.DeepClone() ?? n, ["_match_id"] = matchId ?? "", ["_lorledex_id"] = resultId ?? "", ["_result"] = result, ["_message"] = message };
                if (parentFt != null)
                {
                    var parentId = incoming["_parent_id"]?.ToString();
                    row["_match_link_id"] = parentId ?? "";
                    row["_link_result"] = resultId == null || parentId == null ? "skipped" : env.DataOf(parentFt).Records.ContainsKey(parentId) ? "linked" : "error";
                    row["_link_message"] = (string)row["_link_result"] == "error" ? "Parent record not found" : "";
                }
                log.Add(row);
            }
            return log;
        }

        /// <summary>
        /// Deletes every feature of a feature type.
        /// </summary>
        public void DeleteAll(Env env, string ft)
        {
            var data = env.DataOf(ft);
            foreach (var record in data.Records.Values.ToList())
            {
                AddTrans(env, data, record, "delete");
            }
            data.Records.Clear();
        }

        /// <summary>
        /// The ids of a ListWrapper {"list_id","details"} and of a QueryWrapper {"details":{"_id",...}}.
        /// </summary>
        public static string ListId(JsonNode wrapper) => (string)wrapper["list_id"];
        public static string QueryId(JsonNode wrapper) => (string)wrapper["details"]["_id"];

        public static JsonObject Props(JsonObject record) => record["feature"]["properties"].AsObject();

        /// <summary>
        /// The record's properties with the sent ones set over them: an update keeps what it isn't sent.
        /// </summary>
        static JsonObject Merge(JsonObject record, JsonObject props)
        {
            var merged = (JsonObject)Props(record).DeepClone();
            foreach (var (name, value) in props)
            {
                merged[name] = value?.DeepClone();
            }
            return merged;
        }

        /// <summary>
        /// Stores the record under id (created or replaced; a null geometry keeps the old one) and
        /// returns the id.
        /// </summary>
        string Put(Env env, Dataset data, string id, JsonNode geometry, JsonObject props, JsonObject incoming, string parentFt, bool keepAudit)
        {
            var now = Now();
            data.Records.TryGetValue(id, out var old);
            props["_id"] = id;
            var record = new JsonObject
            {
                ["feature_id"] = id,
                ["feature"] = new JsonObject { ["type"] = "Feature", ["geometry"] = (geometry ?? old?["feature"]["geometry"])?.DeepClone(), ["properties"] = props },
                ["created"] = old?["created"]?.DeepClone() ?? now,
                ["created_by"] = old?["created_by"]?.DeepClone() ?? env.User,
                ["modified"] = now,
                ["modified_by"] = env.User,
                ["sync_date"] = now
            };
            if (keepAudit)
            {
                foreach (var name in Audit)
                {
                    if (incoming["_" + name] is JsonNode value)
                    {
                        record[name] = value.DeepClone();
                    }
                }
            }
            if (parentFt != null)
            {
                record["parent_id"] = incoming["_parent_id"]?.DeepClone();
                record["parent_table"] = parentFt;
            }
            else if (old?["parent_table"] != null)
            {
                record["parent_id"] = old["parent_id"]?.DeepClone();
                record["parent_table"] = old["parent_table"].DeepClone();
            }
            data.Records[id] = record;
            AddTrans(env, data, record, old == null ? "create" : "update");
            return id;
        }

        void AddTrans(Env env, Dataset data, JsonObject record, string changeType)
        {
            var trans = (JsonObject)record.DeepClone();
            trans["trans_id"] = ++_transId;
            trans["changed"] = Now();
            trans["changed_by"] = env.User;
            trans["change_type"] = changeType;
            data.Trans.Add(trans);
        }
    }
}
