// Stand-in for the central server: it checks each request's node key and signature, hands out the
// tasks of the JSON file named by "Tasks" one pull at a time, and prints heartbeats and reports.
using System.Collections.Concurrent;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;

var app = WebApplication.CreateBuilder(args).Build();
var nodeKey = app.Configuration["NodeKey"] ?? "";
var nodeSecret = app.Configuration["NodeSecret"] ?? "";
var tasks = new ConcurrentQueue<JsonNode?>(JsonNode.Parse(File.ReadAllText(app.Configuration["Tasks"]!))!.AsArray());

app.Use(async (context, next) =>
{
    using var buffer = new MemoryStream();
    await context.Request.Body.CopyToAsync(buffer);
    var headers = context.Request.Headers;
    var signed = string.Join(
        "\n",
        headers["X-Sign-Version"],
        nodeKey,
        headers["X-Timestamp"],
        headers["X-Nonce"],
        context.Request.Method.ToUpperInvariant(),
        context.Request.Path.Value,
        Convert.ToHexStringLower(SHA256.HashData(buffer.ToArray())));
    var signature = Convert.ToHexStringLower(
        HMACSHA256.HashData(Encoding.UTF8.GetBytes(nodeSecret), Encoding.UTF8.GetBytes(signed)));
    if (headers["X-Node-Key"] != nodeKey || headers["X-Sign"] != signature)
    {
        context.Response.StatusCode = StatusCodes.Status401Unauthorized;
        await context.Response.WriteAsJsonAsync(new { ok = false, message = "Unknown node key or bad signature" });
        return;
    }

    context.Items["body"] = JsonNode.Parse(buffer.ToArray());
    await next();
});

app.MapPost("/agent/u1/heartbeat", (HttpContext context) =>
{
    Console.WriteLine($"heartbeat: {((JsonNode)context.Items["body"]!)["announced_capabilities"]?.ToJsonString()}");
    return Answer(new { });
});

app.MapPost("/agent/u1/pull", () =>
{
    tasks.TryDequeue(out var task);
    Console.WriteLine($"pull: {task?["id"]?.ToString() ?? "no task"}");
    return Answer(new { task });
});

app.MapPost("/agent/u1/report", (HttpContext context) =>
{
    var report = (JsonNode)context.Items["body"]!;
    Console.WriteLine($"report: task_id={report["task_id"]} success={report["success"]} message={report["message"]}");
    return Answer(new { });
});

app.Run();

static IResult Answer(object data) => Results.Json(new { ok = true, message = "", data });
