// Stand-in for Discord's webhook endpoint, for running the manager where Discord can't be reached.
// It takes POST /api/webhooks/{id}/{token} with a JSON message, refuses one with neither content
// nor embeds (400, as Discord does), and otherwise prints it, appends it as one JSON line to
// received.jsonl in the working directory (this folder under `dotnet run`) or --received PATH, and
// answers 204.
// Listens on http://127.0.0.1:5090 unless --urls says otherwise.
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Nodes;

var builder = WebApplication.CreateBuilder(args);
if (string.IsNullOrEmpty(builder.Configuration["urls"]))
    builder.WebHost.UseUrls("http://127.0.0.1:5090");
var receivedPath = Path.GetFullPath(builder.Configuration["received"] ?? "received.jsonl");
var fileGate = new object();
var lineOpts = new JsonSerializerOptions { Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping };

var app = builder.Build();

app.MapPost("/api/webhooks/{id}/{token}", async (string id, HttpRequest request) =>
{
    JsonNode? message;
    try { message = await JsonNode.ParseAsync(request.Body); }
    catch (JsonException)
    {
        return Results.BadRequest(new { message = "The request body contains invalid JSON.", code = 50109 });
    }

    var hasContent = message?["content"] is JsonValue c && c.TryGetValue<string>(out var text) && text.Length > 0;
    var hasEmbeds = message?["embeds"] is JsonArray { Count: > 0 };
    if (!hasContent && !hasEmbeds)
        return Results.BadRequest(new { message = "Cannot send an empty message", code = 50006 });

    var line = new JsonObject
    {
        ["received"] = DateTimeOffset.UtcNow,
        ["webhook"] = id,
        ["message"] = message,
    }.ToJsonString(lineOpts);
    Console.WriteLine(line);
    lock (fileGate) File.AppendAllText(receivedPath, line + Environment.NewLine);
    return Results.NoContent();
});

app.Logger.LogInformation("Recording webhook posts to {Path}", receivedPath);
app.Run();
