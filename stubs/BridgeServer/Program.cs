/*
 * Stand-in for the chat panel's (QCAI) outside bridge server, written from what the plug-in's
 * BridgeClient sends; not the real service. Listens on http://127.0.0.1:4017/ (the port may be moved
 * by the first argument or BRIDGE_PORT). POST /session hands out a new session id; POST /chat takes
 * {sessionId, text, drawing:{name, path, layers}} for a known session and answers JSON computed from
 * it: the session, the message's number in it, the text back, the drawing's name, path and layer
 * count. An unknown session gets 404, a body that is not such JSON 400.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

static class BridgeServer
{
    static int Main(string[] args)
    {
        var port = args.Length > 0 ? args[0] : Environment.GetEnvironmentVariable("BRIDGE_PORT") ?? "4017";
        var sessions = new Dictionary<string, int>();
        var listener = new HttpListener();
        listener.Prefixes.Add("http://127.0.0.1:" + port + "/");
        listener.Start();
        Console.WriteLine("BridgeServer listening on http://127.0.0.1:" + port + "/");
        while (true)
        {
            var ctx = listener.GetContext();
            int status;
            JObject reply;
            try { (status, reply) = Handle(ctx.Request, sessions); }
            catch (Exception ex) { (status, reply) = (400, Error("bad body: " + ex.Message)); }
            Console.WriteLine(ctx.Request.HttpMethod + " " + ctx.Request.Url.AbsolutePath + " -> " + status);
            var bytes = Encoding.UTF8.GetBytes(reply.ToString(Formatting.None));
            try
            {
                ctx.Response.StatusCode = status;
                ctx.Response.ContentType = "application/json; charset=utf-8";
                ctx.Response.ContentLength64 = bytes.Length;
                ctx.Response.OutputStream.Write(bytes, 0, bytes.Length);
                ctx.Response.Close();
            }
            // The listener has already answered a request it refused itself (a POST without a length gets 411).
            catch (ObjectDisposedException) { Console.WriteLine("  answered by the listener"); }
        }
    }

    static (int, JObject) Handle(HttpListenerRequest req, Dictionary<string, int> sessions)
    {
        var path = req.Url.AbsolutePath.Trim('/');
        if (path != "session" && path != "chat") return (404, Error("no such path: /" + path));
        if (req.HttpMethod != "POST") return (405, Error("POST only"));
        if (path == "session")
        {
            var id = Guid.NewGuid().ToString("N");
            sessions[id] = 0;
            return (200, new JObject { ["sessionId"] = id });
        }

        string body;
        using (var reader = new StreamReader(req.InputStream, Encoding.UTF8)) body = reader.ReadToEnd();
        if (!(JsonConvert.DeserializeObject(body) is JObject msg)) return (400, Error("body is not a JSON object"));
        var sessionId = msg.Value<string>("sessionId");
        if (sessionId == null || !sessions.ContainsKey(sessionId)) return (404, Error("unknown session: " + sessionId));
        if (msg["text"]?.Type != JTokenType.String) return (400, Error("text missing"));

        var text = (string)msg["text"];
        var drawing = msg["drawing"] as JObject ?? new JObject();
        var name = drawing.Value<string>("name");
        var layerCount = (drawing["layers"] as JArray)?.Count ?? 0;
        var number = ++sessions[sessionId];
        return (200, new JObject
        {
            ["sessionId"] = sessionId,
            ["message"] = number,
            ["text"] = text,
            ["drawing"] = new JObject { ["name"] = name, ["path"] = drawing.Value<string>("path"), ["layerCount"] = layerCount },
            ["reply"] = "Message " + number + " on " + (name ?? "no drawing") + " (" + layerCount + " layers): " + text
        });
    }

    static JObject Error(string message) => new JObject { ["error"] = message };
}
