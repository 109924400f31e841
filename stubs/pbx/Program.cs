// A stand-in for the PBX server and its phones, for trying and testing the library; not the real
// server. It serves what the library uses: POST /json (HTTP Basic after a 401 challenge) and the
// WebSocket /rtapiws (JSON-RPC 2.0: login, subscribe, dial, line events). In place of the handsets,
// plain HTTP calls ring, answer and hang up a line: POST /phone/ring?extension=&name=&number=
// (answers the call's uniqueId), POST /phone/answer?call= and POST /phone/hangup?call=.
using System.Collections.Concurrent;
using System.Net.WebSockets;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

var builder = WebApplication.CreateBuilder(new WebApplicationOptions
{
    Args = args,
    ContentRootPath = AppContext.BaseDirectory
});
var app = builder.Build();
app.UseWebSockets();

var data = JsonNode.Parse(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "extensions.json")))!;
string serverUuid = (string)data["serverUuid"]!;
var extensions = data["extensions"]!.AsArray()
    .Select(e => new Extension((string)e!["number"]!, (string)e["password"]!, (string)e["name"]!, (int)e["accountId"]!))
    .ToDictionary(e => e.Number);
var sockets = new ConcurrentDictionary<Client, bool>();
var calls = new ConcurrentDictionary<string, Call>();
long callCount = 0;

Extension? SignIn(string? number, string? password) =>
    number != null && extensions.TryGetValue(number, out var e) && e.Password == password ? e : null;

// Sends a line event to every socket subscribed to the account of the call's extension.
async Task LineEvent(Call call, string status)
{
    var remotes = new JsonArray();
    if (status != "idle")
    {
        remotes.Add(new JsonObject { ["callerIdName"] = call.Name, ["callerIdNumber"] = call.Number });
    }
    string message = new JsonObject
    {
        ["jsonrpc"] = "2.0",
        ["method"] = "state.change.extension.line",
        ["params"] = new JsonObject { ["status"] = status, ["uniqueId"] = call.Id, ["remotes"] = remotes }
    }.ToJsonString();
    foreach (var socket in sockets.Keys.Where(s => s.Account == (serverUuid, call.Line.AccountId)))
    {
        await socket.Send(message);
    }
}

async Task<Call> Ring(Extension line, string name, string number)
{
    var call = new Call($"{DateTimeOffset.UtcNow.ToUnixTimeSeconds()}.{Interlocked.Increment(ref callCount)}", line, name, number);
    calls[call.Id] = call;
    await LineEvent(call, "ringing");
    return call;
}

app.MapPost("/json", async (HttpContext context) =>
{
    string[] basic = context.Request.Headers.Authorization.ToString().Split(' ', 2);
    string[] user = basic.Length == 2 && basic[0] == "Basic"
        ? Encoding.UTF8.GetString(Convert.FromBase64String(basic[1])).Split(':', 2) : [];
    var extension = user.Length == 2 ? SignIn(user[0], user[1]) : null;
    if (extension == null)
    {
        context.Response.Headers.WWWAuthenticate = "Basic realm=\"PBX\"";
        return Results.Unauthorized();
    }
    var request = (await JsonNode.ParseAsync(context.Request.Body))!["request"]!;
    string method = (string)request["method"]!;
    // The method that ExtendAPI.getMyInfo sends; no other method is served.
    if (!method.EndsWith(".users.getMyInfo"))
    {
        return Results.Json(new { response = new { method, errors = new[] { new { message = "Unknown method" } } } });
    }
    var result = new { extension = new { server_uuid = serverUuid, account_id = extension.AccountId.ToString() } };
    return Results.Json(new { response = new { method, result } });
});

app.Map("/rtapiws", async (HttpContext context) =>
{
    if (!context.WebSockets.IsWebSocketRequest)
    {
        context.Response.StatusCode = 400;
        return;
    }
    var socket = new Client(await context.WebSockets.AcceptWebSocketAsync());
    sockets[socket] = true;
    try
    {
        while (await socket.Receive() is string text)
        {
            var request = JsonNode.Parse(text)!;
            var parameters = request["params"];
            string? error = null;
            switch ((string?)request["method"])
            {
                case "login":
                    socket.User = SignIn((string?)parameters?["extension"], (string?)parameters?["password"]);
                    socket.Account = null;
                    error = socket.User == null ? "Invalid extension or password" : null;
                    break;
                case "subscribe" when socket.User == null:
                case "dial" when socket.User == null:
                    error = "Not logged in";
                    break;
                case "subscribe":
                    var account = parameters?["targets"]?[0]?["account"];
                    if ((string?)parameters?["topic"] != "state.change.extension.line" || account == null)
                    {
                        error = "Unknown topic or target";
                        break;
                    }
                    socket.Account = ((string?)account["serverUuid"], (int?)account["accountId"] ?? 0);
                    break;
                case "dial":
                    if (extensions.TryGetValue((string?)parameters?["extension"] ?? "", out var line))
                    {
                        await Ring(line, socket.User!.Name, socket.User.Number);
                    }
                    break;
                default:
                    error = "Unknown method";
                    break;
            }
            var reply = new JsonObject { ["jsonrpc"] = "2.0", ["id"] = request["id"]?.DeepClone() };
            reply[error == null ? "result" : "error"] = error == null
                ? true : new JsonObject { ["code"] = -32000, ["message"] = "Request failed", ["data"] = error };
            await socket.Send(reply.ToJsonString());
        }
    }
    finally
    {
        sockets.TryRemove(socket, out _);
    }
});

app.MapPost("/phone/ring", async (string extension, string name, string number) =>
    extensions.TryGetValue(extension, out var line)
        ? Results.Text((await Ring(line, name, number)).Id) : Results.NotFound("No such extension"));

app.MapPost("/phone/answer", async (string call) =>
{
    if (!calls.TryGetValue(call, out var answered)) { return Results.NotFound("No such call"); }
    await LineEvent(answered, "onThePhone");
    return Results.Ok();
});

app.MapPost("/phone/hangup", async (string call) =>
{
    if (!calls.TryRemove(call, out var ended)) { return Results.NotFound("No such call"); }
    await LineEvent(ended, "idle");
    return Results.Ok();
});

app.Run();

record Extension(string Number, string Password, string Name, int AccountId);

record Call(string Id, Extension Line, string Name, string Number);

// One WebSocket of a client, with the extension logged in on it and the account it subscribed to.
// Events reach it from other requests' threads, so its sends take turns.
class Client(WebSocket webSocket)
{
    private readonly SemaphoreSlim sending = new(1, 1);
    public Extension? User { get; set; }
    public (string?, int)? Account { get; set; }

    public async Task Send(string text)
    {
        await sending.WaitAsync();
        try
        {
            await webSocket.SendAsync(Encoding.UTF8.GetBytes(text), WebSocketMessageType.Text, true, default);
        }
        catch (WebSocketException) { }
        finally { sending.Release(); }
    }

    // The next text message, or null once the client closes.
    public async Task<string?> Receive()
    {
        var buffer = new byte[4096];
        using var message = new MemoryStream();
        while (true)
        {
            WebSocketReceiveResult received;
            try { received = await webSocket.ReceiveAsync(buffer, default); }
            catch (WebSocketException) { return null; }
            if (received.MessageType == WebSocketMessageType.Close)
            {
                await webSocket.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, null, default);
                return null;
            }
            message.Write(buffer, 0, received.Count);
            if (received.EndOfMessage) { return Encoding.UTF8.GetString(message.ToArray()); }
        }
    }
}
