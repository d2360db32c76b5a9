// Stand-in for an Elasticsearch server (none can be had here): HTTP on localhost, documents kept in memory.
using System.Net;
using System.Text;
using System.Text.Json.Nodes;

namespace Elasticsearch.Stub;

public static class Program
{
    static readonly Dictionary<string, Dictionary<string, string>> Indices = new();
    static readonly object Gate = new();

    public static void Main(string[] args)
    {
        var port = 9200;
        var at = Array.IndexOf(args, "--port");
        if (at >= 0 && at + 1 < args.Length) port = int.Parse(args[at + 1]);

        var listener = new HttpListener();
        listener.Prefixes.Add($"http://localhost:{port}/");
        listener.Start();
        Console.WriteLine($"Elasticsearch stand-in listening on http://localhost:{port}");

        void Stop() { lock (Gate) if (listener.IsListening) listener.Stop(); }
        Console.CancelKeyPress += (_, e) => { e.Cancel = true; Stop(); };
        AppDomain.CurrentDomain.ProcessExit += (_, _) => Stop();

        while (listener.IsListening)
        {
            HttpListenerContext ctx;
            try { ctx = listener.GetContext(); }
            catch (Exception) when (!listener.IsListening) { break; }
            Task.Run(() => Handle(ctx));
        }
    }

    static void Handle(HttpListenerContext ctx)
    {
        var req = ctx.Request;
        var res = ctx.Response;
        int status;
        string body;
        try
        {
            // The query string is discarded, so parameters such as refresh or pretty have no
            // effect here, unlike in Elasticsearch.
            var path = req.RawUrl.Split('?')[0];
            var parts = path.Split('/', StringSplitOptions.RemoveEmptyEntries).Select(Uri.UnescapeDataString).ToArray();
            // The body is read whatever its Content-Type, where Elasticsearch answers 406 to a
            // body whose media type it does not support.
            using var reader = new StreamReader(req.InputStream, Encoding.UTF8);
            (status, body) = Route(req.HttpMethod, parts, reader.ReadToEnd());
        }
        catch (Exception e)
        {
            (status, body) = (500, Error("exception", e.Message, 500));
        }
        res.StatusCode = status;
        res.Headers["X-Elastic-Product"] = "Elasticsearch";
        res.ContentType = "application/json";
        var bytes = body == null ? [] : Encoding.UTF8.GetBytes(body);
        res.ContentLength64 = bytes.Length;
        if (req.HttpMethod != "HEAD") res.OutputStream.Write(bytes);
        res.Close();
    }

    static (int, string) Route(string method, string[] p, string body) => (method, p.Length) switch
    {
        ("GET", 0) => (200, """{"name":"stub","cluster_name":"stub","version":{"number":"7.17.5","build_flavor":"default"},"tagline":"You Know, for Search"}"""),
        ("POST" or "PUT", 1) when p[0] == "_bulk" => Bulk(null, body),
        ("POST" or "PUT", 2) when p[1] == "_bulk" => Bulk(p[0], body),
        ("HEAD", 1) => (Exists(p[0]) ? 200 : 404, null),
        ("PUT", 1) => Create(p[0]),
        ("DELETE", 1) => Delete(p[0]),
        ("GET", 3) when p[1] == "_doc" => Get(p[0], p[2]),
        _ => (404, Error("not_found", $"no handler for {method} /{string.Join('/', p)}", 404)),
    };

    static bool Exists(string index) { lock (Gate) return Indices.ContainsKey(index); }

    static (int, string) Create(string index)
    {
        lock (Gate)
            if (!Indices.TryAdd(index, new()))
                return (400, Error("resource_already_exists_exception", $"index [{index}] already exists", 400));
        return (200, new JsonObject { ["acknowledged"] = true, ["index"] = index }.ToJsonString());
    }

    static (int, string) Delete(string index)
    {
        lock (Gate)
            if (!Indices.Remove(index))
                return (404, Error("index_not_found_exception", $"no such index [{index}]", 404));
        return (200, """{"acknowledged":true}""");
    }

    static (int, string) Get(string index, string id)
    {
        string doc = null;
        lock (Gate)
            if (!Indices.TryGetValue(index, out var docs))
                return (404, Error("index_not_found_exception", $"no such index [{index}]", 404));
            else docs.TryGetValue(id, out doc);
        var json = new JsonObject { ["_index"] = index, ["_id"] = id, ["found"] = doc != null }.ToJsonString();
        // A found document carries only _index, _id, found and _source, where Elasticsearch also
        // returns _version, _seq_no and _primary_term.
        return doc == null ? (404, json) : (200, json[..^1] + ",\"_source\":" + doc + "}");
    }

    static (int, string) Bulk(string urlIndex, string body)
    {
        var lines = body.Split('\n');
        var items = new JsonArray();
        var errors = false;
        for (var i = 0; i < lines.Length; i++)
        {
            if (string.IsNullOrWhiteSpace(lines[i])) continue;
            string op, index, id;
            try
            {
                var (key, meta) = JsonNode.Parse(lines[i]).AsObject().Single();
                (op, index, id) = (key, (string)meta?["_index"] ?? urlIndex, (string)meta?["_id"]);
            }
            catch (Exception e)
            {
                return (400, Error("illegal_argument_exception", $"Malformed action/metadata line [{i + 1}]: {e.Message}", 400));
            }
            if (op is not ("index" or "create" or "delete") || index == null)
                return (400, Error("illegal_argument_exception", $"Malformed action/metadata line [{i + 1}]", 400));

            var item = new JsonObject { ["_index"] = index, ["_id"] = id };
            if (op == "delete")
            {
                bool found;
                lock (Gate) found = Indices.TryGetValue(index, out var docs) && id != null && docs.Remove(id);
                (item["status"], item["result"]) = found ? (200, "deleted") : (404, "not_found");
            }
            else
            {
                if (++i >= lines.Length)
                    return (400, Error("illegal_argument_exception", "The bulk request must be terminated by a newline [\\n]", 400));
                item["_id"] = id ??= Guid.NewGuid().ToString("N");
                try
                {
                    if (JsonNode.Parse(lines[i]) is not JsonObject) throw new FormatException("source is not a JSON object");
                    bool existed;
                    lock (Gate)
                    {
                        if (!Indices.TryGetValue(index, out var docs)) Indices[index] = docs = new();
                        // A create action overwrites an existing id here and reports updated,
                        // where Elasticsearch fails that item with a 409 version conflict.
                        existed = docs.ContainsKey(id);
                        docs[id] = lines[i].Trim();
                    }
                    (item["status"], item["result"]) = existed ? (200, "updated") : (201, "created");
                }
                catch (Exception e)
                {
                    errors = true;
                    item["status"] = 400;
                    item["error"] = new JsonObject { ["type"] = "mapper_parsing_exception", ["reason"] = $"failed to parse: {e.Message}" };
                }
            }
            items.Add(new JsonObject { [op] = item });
        }
        // took is fixed at 1 rather than the elapsed milliseconds Elasticsearch reports.
        return (200, new JsonObject { ["took"] = 1, ["errors"] = errors, ["items"] = items }.ToJsonString());
    }

    static string Error(string type, string reason, int status) =>
        new JsonObject { ["error"] = new JsonObject { ["type"] = type, ["reason"] = reason }, ["status"] = status }.ToJsonString();
}
