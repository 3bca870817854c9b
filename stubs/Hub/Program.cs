// Stand-in for the management Hub, the central server that commands many Windrose Server Manager
// agents. It is not the Hub: a plain WebSocket server on 127.0.0.1 that lets the manager's Hub agent
// run. It checks the agent's bearer token, answers hello with hello-ack, prints every frame it
// receives, sends a ping now and then, and sends each line typed on its standard input to the
// connected agents as a command frame.
//
//   dotnet run --project stubs/Hub [-- --urls http://127.0.0.1:5091 --token dev-token --ping-seconds 15]
//
// The token may also come from the HUB_AGENT_TOKEN environment variable; agents connect to
// ws://127.0.0.1:5091/agent.
using System.Collections.Concurrent;
using System.Net.WebSockets;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

var builder = WebApplication.CreateBuilder(args);
builder.Logging.SetMinimumLevel(LogLevel.Warning);
if (string.IsNullOrEmpty(builder.Configuration["urls"]))
{
    builder.WebHost.UseUrls("http://127.0.0.1:5091");
}
var token = builder.Configuration["token"] ?? Environment.GetEnvironmentVariable("HUB_AGENT_TOKEN") ?? "dev-token";
var pingSeconds = builder.Configuration.GetValue("ping-seconds", 15);
var agents = new ConcurrentDictionary<WebSocket, SemaphoreSlim>();

var app = builder.Build();
app.UseWebSockets();
app.Map("/agent", async context =>
{
    if (!context.WebSockets.IsWebSocketRequest)
    {
        context.Response.StatusCode = StatusCodes.Status400BadRequest;
        return;
    }
    if (context.Request.Headers.Authorization.ToString() != $"Bearer {token}")
    {
        Print($"refused {context.Connection.RemoteIpAddress}:{context.Connection.RemotePort}: bad or missing token");
        context.Response.StatusCode = StatusCodes.Status401Unauthorized;
        return;
    }
    using var ws = await context.WebSockets.AcceptWebSocketAsync();
    // Stopping the stand-in drops its agents at once instead of waiting out the shutdown timeout.
    using var stopping = CancellationTokenSource.CreateLinkedTokenSource(context.RequestAborted, app.Lifetime.ApplicationStopping);
    agents[ws] = new SemaphoreSlim(1, 1);
    Print($"agent connected from {context.Connection.RemoteIpAddress}:{context.Connection.RemotePort}");
    try
    {
        var buffer = new byte[8192];
        var message = new MemoryStream();
        while (true)
        {
            var result = await ws.ReceiveAsync(buffer, stopping.Token);
            if (result.MessageType == WebSocketMessageType.Close)
            {
                break;
            }
            message.Write(buffer, 0, result.Count);
            if (!result.EndOfMessage)
            {
                continue;
            }
            var text = Encoding.UTF8.GetString(message.ToArray());
            message.SetLength(0);
            Print($"<- {text}");
            string? type = null;
            try
            {
                type = JsonNode.Parse(text)?["type"]?.GetValue<string>();
            }
            catch (JsonException)
            {
                Print("   (not JSON)");
            }
            if (type == "hello")
            {
                await SendAsync(ws, new { type = "hello-ack" });
            }
        }
    }
    catch (Exception ex) when (ex is WebSocketException or OperationCanceledException)
    {
        Print($"agent connection lost: {ex.Message}");
    }
    finally
    {
        agents.TryRemove(ws, out _);
        Print("agent disconnected");
    }
});

await app.StartAsync();
Print($"Hub stand-in listening on {string.Join(", ", app.Urls)} (agents: /agent, token: {token}, ping every {pingSeconds} s)");
Print("Type a console command (e.g. showplayers) and press Enter to send it to the connected agents.");

_ = Task.Run(async () =>
{
    using var timer = new PeriodicTimer(TimeSpan.FromSeconds(pingSeconds));
    while (await timer.WaitForNextTickAsync(app.Lifetime.ApplicationStopping))
    {
        foreach (var ws in agents.Keys)
        {
            await SendAsync(ws, new { type = "ping" });
        }
    }
});

_ = Task.Run(async () =>
{
    // A closed or redirected-from-nothing standard input just ends this loop; the Hub keeps running.
    while (Console.In.ReadLine() is { } line)
    {
        if (string.IsNullOrWhiteSpace(line))
        {
            continue;
        }
        if (agents.IsEmpty)
        {
            Print("no agent connected; command not sent");
            continue;
        }
        var id = Guid.NewGuid().ToString("N")[..8];
        foreach (var ws in agents.Keys)
        {
            await SendAsync(ws, new { type = "command", id, command = line.Trim() });
        }
    }
});

await app.WaitForShutdownAsync();

async Task SendAsync(WebSocket ws, object frame)
{
    if (!agents.TryGetValue(ws, out var sendLock))
    {
        return;
    }
    var text = JsonSerializer.Serialize(frame);
    await sendLock.WaitAsync();
    try
    {
        await ws.SendAsync(Encoding.UTF8.GetBytes(text), WebSocketMessageType.Text, true, CancellationToken.None);
        Print($"-> {text}");
    }
    catch (Exception ex) when (ex is WebSocketException or ObjectDisposedException)
    {
        Print($"could not send {text}: {ex.Message}");
    }
    finally
    {
        sendLock.Release();
    }
}

static void Print(string line) => Console.WriteLine($"[{DateTime.Now:HH:mm:ss}] {line}");
