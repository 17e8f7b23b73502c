// Stand-in for an Elasticsearch 7 node, written from what the NEST 7.17.5 client sends; it is not Elasticsearch.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using System.Threading;

namespace ElasticSearchServer;

class EsException(int status, string type, string reason, string outer = null) : Exception(reason)
{
    public int Status = status;
    public string Type = type, Outer = outer;
}

class Doc
{
    public string Id;
    public JsonObject Source;
    public long Version;
}

class Index
{
    public string Name;
    public JsonObject Settings = new(), Properties = new();
    public List<Doc> Docs = new();
    public Dictionary<string, Doc> ById = new();
    public JsonNode Analysis => Settings["analysis"] ?? Settings["index"]?["analysis"];
}

/// <summary>In-memory node on 127.0.0.1; requests are served one at a time.</summary>
public class ElasticSearchNode : IDisposable
{
    /// <summary>
    /// A real node reports its own name, cluster UUID and build here; this one always answers with
    /// these fixed values.
    /// </summary>
    const string RootInfo = """
        {"name":"stand-in","cluster_name":"elasticsearch","cluster_uuid":"stand-in","version":{"number":"7.17.5",
        "build_flavor":"default","build_type":"tar","build_hash":"stand-in","build_date":"2022-06-23T00:00:00.000Z",
        "build_snapshot":false,"lucene_version":"8.11.1","minimum_wire_compatibility_version":"6.8.0",
        "minimum_index_compatibility_version":"6.0.0-beta1"},"tagline":"You Know, for Search"}
        """;
    const string NodesInfo = """
        {"_nodes":{"total":1,"successful":1,"failed":0},"cluster_name":"elasticsearch","nodes":{"stand-in":{"name":"stand-in",
        "host":"127.0.0.1","ip":"127.0.0.1","version":"7.17.5","roles":["data","ingest","master"]}}}
        """;

    readonly HttpListener listener = new();
    readonly Dictionary<string, Index> indices = new();

    public string Url { get; }

    public ElasticSearchNode(int port)
    {
        Url = $"http://127.0.0.1:{port}/";
        listener.Prefixes.Add(Url);
        listener.Start();
        new Thread(Loop) { IsBackground = true }.Start();
    }

    public static int FreePort()
    {
        var l = new TcpListener(IPAddress.Loopback, 0);
        l.Start();
        int port = ((IPEndPoint)l.LocalEndpoint).Port;
        l.Stop();
        return port;
    }

    public void Dispose() => listener.Close();

    void Loop()
    {
        while (true)
        {
            HttpListenerContext ctx;
            try { ctx = listener.GetContext(); }
            catch { return; }
            try { Handle(ctx); }
            catch { }
        }
    }

    void Handle(HttpListenerContext ctx)
    {
        var req = ctx.Request;
        int status;
        JsonNode body;
        try
        {
            string text = new StreamReader(req.InputStream, Encoding.UTF8).ReadToEnd();
            var path = req.Url.AbsolutePath.Split('/', StringSplitOptions.RemoveEmptyEntries).Select(Uri.UnescapeDataString).ToArray();
            (status, body) = Route(req.HttpMethod, path, text);
        }
        catch (EsException e) { (status, body) = (e.Status, Error(e)); }
        catch (Exception e)
        {
            var error = e is JsonException ? new EsException(400, "parse_exception", e.Message) : new EsException(500, "exception", e.Message);
            (status, body) = (error.Status, Error(error));
        }

        var res = ctx.Response;
        res.StatusCode = status;
        res.Headers["X-elastic-product"] = "Elasticsearch";
        var bytes = body == null || req.HttpMethod == "HEAD" ? [] : Encoding.UTF8.GetBytes(body.ToJsonString());
        res.ContentType = "application/json; charset=UTF-8";
        res.ContentLength64 = bytes.Length;
        res.OutputStream.Write(bytes);
        res.Close();
    }

    static JsonObject Error(EsException e)
    {
        JsonObject Cause() => new() { ["type"] = e.Type, ["reason"] = e.Message };
        var error = new JsonObject { ["root_cause"] = new JsonArray(Cause()), ["type"] = e.Outer ?? e.Type, ["reason"] = e.Outer == null ? e.Message : "all shards failed" };
        if (e.Outer != null)
            error["caused_by"] = Cause();
        return new JsonObject { ["error"] = error, ["status"] = e.Status };
    }

    static JsonObject Ack() => new() { ["acknowledged"] = true };

    static JsonObject Parse(string text) => text.Trim().Length == 0 ? new JsonObject() : JsonNode.Parse(text).AsObject();

    (int, JsonNode) Route(string method, string[] p, string text)
    {
        switch (method, p.Length > 0 ? p[0] : "", p.Length > 1 ? p[1] : "", p.Length)
        {
            case ("GET" or "HEAD", "", _, 0):
                return (200, JsonNode.Parse(RootInfo));
            case ("GET", "_nodes", _, 1):
                return (200, JsonNode.Parse(NodesInfo));
            case ("POST" or "PUT", "_bulk", _, 1):
                return (200, Bulk(null, text));
            case (_, var name, var op, 1 or 2) when !name.StartsWith('_'):
                switch (method, op)
                {
                    case ("HEAD", ""):
                        return (indices.ContainsKey(name) ? 200 : 404, null);
                    case ("PUT", ""):
                        return (200, Create(name, text));
                    case ("DELETE", ""):
                        Need(name);
                        indices.Remove(name);
                        return (200, Ack());
                    case ("PUT" or "POST", "_mapping"):
                        // Merge overwrites existing fields, unlike Elasticsearch, which rejects a
                        // mapping that changes an existing field's type with
                        // illegal_argument_exception.
                        Merge(Need(name).Properties, Parse(text)["properties"]);
                        return (200, Ack());
                    case ("PUT" or "POST", "_bulk"):
                        return (200, Bulk(name, text));
                    case ("POST" or "GET", "_refresh"):
                        // Refresh does nothing here because stored documents are searchable at
                        // once; in Elasticsearch they become searchable only after a refresh.
                        Need(name);
                        return (200, new JsonObject { ["_shards"] = Search.Shards() });
                    case ("POST" or "GET", "_search"):
                        return (200, Search.Run(Need(name), Parse(text)));
                }
                break;
        }
        throw new EsException(400, "illegal_argument_exception", $"no handler found for uri [/{string.Join('/', p)}] and method [{method}]");
    }

    Index Need(string name) => indices.TryGetValue(name, out var ix) ? ix
        : throw new EsException(404, "index_not_found_exception", $"no such index [{name}]");

    JsonObject Create(string name, string text)
    {
        // Index names are not validated here; Elasticsearch rejects names such as those with
        // uppercase letters (invalid_index_name_exception).
        if (indices.ContainsKey(name))
            throw new EsException(400, "resource_already_exists_exception", $"index [{name}] already exists");
        var body = Parse(text);
        var ix = indices[name] = new Index { Name = name, Settings = body["settings"]?.DeepClone().AsObject() ?? new() };
        Merge(ix.Properties, body["mappings"]?["properties"]);
        return new JsonObject { ["acknowledged"] = true, ["shards_acknowledged"] = true, ["index"] = name };
    }

    static void Merge(JsonObject into, JsonNode props)
    {
        foreach (var (k, v) in props as JsonObject ?? new())
            into[k] = v?.DeepClone();
    }

    JsonObject Bulk(string defaultIndex, string text)
    {
        var items = new JsonArray();
        var lines = text.Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        // Every action line is paired with the next line as its source, unlike Elasticsearch,
        // where a delete has no source line and an update's body is wrapped in "doc".
        for (int i = 0; i + 1 < lines.Length; i += 2)
        {
            var (op, meta) = Parse(lines[i]).First();
            string name = (string)meta["_index"] ?? defaultIndex, id = (string)meta["_id"] ?? Guid.NewGuid().ToString("N");
            if (!indices.TryGetValue(name, out var ix))
                indices[name] = ix = new Index { Name = name };
            var source = Parse(lines[i + 1]);
            Dynamic(ix.Properties, source);
            bool created = !ix.ById.TryGetValue(id, out var doc);
            if (created)
                ix.Docs.Add(ix.ById[id] = doc = new Doc { Id = id });
            doc.Source = source;
            doc.Version++;
            items.Add(new JsonObject
            {
                [op] = new JsonObject
                {
                    ["_index"] = name, ["_type"] = "_doc", ["_id"] = id, ["_version"] = doc.Version, ["result"] = created ? "created" : "updated",
                    ["_shards"] = Search.Shards(), ["_seq_no"] = ix.Docs.Count - 1, ["_primary_term"] = 1, ["status"] = created ? 201 : 200,
                }
            });
        }
        // No item ever fails and errors is always false, whereas Elasticsearch sets errors to true
        // on item failures, such as a create with an existing ID.
        return new JsonObject { ["took"] = 1, ["errors"] = false, ["items"] = items };
    }

    /// <summary>Maps fields the mapping lacks: strings as text with a .keyword subfield, or date when ISO-like.</summary>
    static void Dynamic(JsonObject props, JsonObject source)
    {
        foreach (var (k, v) in source)
        {
            var value = v is JsonArray a ? a.FirstOrDefault(x => x != null) : v;
            if (value is JsonObject o)
            {
                props[k] ??= new JsonObject { ["properties"] = new JsonObject() };
                if (props[k]["properties"] is JsonObject inner)
                    Dynamic(inner, o);
            }
            else if (value != null && !props.ContainsKey(k))
                props[k] = value.GetValueKind() switch
                {
                    JsonValueKind.True or JsonValueKind.False => new JsonObject { ["type"] = "boolean" },
                    JsonValueKind.Number => new JsonObject { ["type"] = Regex.IsMatch(value.ToJsonString(), "[.eE]") ? "float" : "long" },
                    _ when Regex.IsMatch((string)value, @"^\d{4}-\d\d-\d\d(T\d\d:\d\d(:\d\d(\.\d+)?)?(Z|[+-]\d\d:?\d\d)?)?$") => new JsonObject { ["type"] = "date" },
                    _ => JsonNode.Parse("""{"type":"text","fields":{"keyword":{"type":"keyword","ignore_above":256}}}"""),
                };
        }
    }
}
