// A stand-in for the game store's developer API, for running bellario here; it is not the store.
// It keeps games, news and uploads in memory only, so they are gone when it stops. Every request
// must carry STORE_STUB_KEY as X-Api-Key or as a Bearer token.
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Nodes;

// Every request passes the key check before reaching any endpoint. Each handler that reads or
// changes the shared lists, dictionaries or job counter takes the one lock first. Creating a game
// or an upload with a requestId already seen returns the first stored reply. An upload accepts
// parts that are checked for number, length and SHA-256, and only when all parts are in does
// complete move it to processing with a new job number.
var key = Environment.GetEnvironmentVariable("STORE_STUB_KEY");
if (string.IsNullOrEmpty(key)) throw new InvalidOperationException("Set STORE_STUB_KEY to the key that clients must send.");
var app = WebApplication.CreateBuilder(args).Build();
var state = new Lock();
var games = new List<JsonObject>();
var news = new List<JsonObject>();
var uploads = new Dictionary<Guid, Upload>();
// A request ID seen before, per endpoint, gets its first reply again.
var replies = new Dictionary<string, IResult>();
var jobs = 0;

app.Use(async (context, next) =>
{
    var headers = context.Request.Headers;
    if (headers["X-Api-Key"] == key || headers.Authorization == $"Bearer {key}") await next();
    else await Fail(401, "unauthorized", "Send a valid API key or access token.").ExecuteAsync(context);
});

app.MapPost("/api/store/developers/v1/games", (JsonObject? body) =>
{
    var title = Text(body, "title");
    if (!Guid.TryParse(Text(body, "requestId"), out var requestId) || string.IsNullOrEmpty(title))
        return Fail(400, "invalid_game", "Send a UUID requestId and a title.");
    lock (state)
    {
        if (replies.TryGetValue($"games {requestId}", out var first)) return first;
        var game = new JsonObject { ["id"] = games.Count + 1, ["title"] = title };
        games.Add(game);
        return replies[$"games {requestId}"] = Ok(game, 201);
    }
});

app.MapPost("/api/store/developers/v1/games/{gameId}/news", (string gameId, JsonObject? body) =>
{
    var (title, text) = (Text(body, "title"), Text(body, "body"));
    lock (state)
    {
        if (Game(gameId) is not { } game) return Fail(404, "unknown_game", "No such game.");
        if (string.IsNullOrEmpty(title) || string.IsNullOrEmpty(text)) return Fail(400, "invalid_news", "Send a title and a body.");
        var post = new JsonObject { ["id"] = news.Count + 1, ["gameId"] = game, ["title"] = title, ["body"] = text };
        news.Add(post);
        return Ok(post, 201);
    }
});

app.MapGet("/api/store/developers/v1/games/{gameId}/news", (string gameId, int? limit) =>
{
    lock (state)
    {
        if (Game(gameId) is not { } game) return Fail(404, "unknown_game", "No such game.");
        var posts = news.Where(post => (int)post["gameId"]! == game).Reverse().Take(limit ?? int.MaxValue);
        return Ok(posts.ToArray());
    }
});

app.MapPost("/api/store/uploads/v1", (JsonObject? body) =>
{
    var size = body?["sizeBytes"] is JsonValue value && value.TryGetValue<long>(out var bytes) ? bytes : 0;
    lock (state)
    {
        if (Game(body?["gameId"]?.ToJsonString()) is null) return Fail(404, "unknown_game", "No such game.");
        if (!Guid.TryParse(Text(body, "requestId"), out var requestId) || size < 1)
            return Fail(400, "invalid_upload", "Send a UUID requestId and a sizeBytes of at least 1.");
        if (replies.TryGetValue($"uploads {requestId}", out var first)) return first;
        var upload = new Upload(Guid.NewGuid(), size);
        uploads[upload.UploadId] = upload;
        return replies[$"uploads {requestId}"] = Ok(upload, 201);
    }
});

app.MapGet("/api/store/uploads/v1/{uploadId}", (string uploadId) =>
{
    lock (state) return FindUpload(uploadId) is { } upload ? Ok(upload) : Fail(404, "unknown_upload", "No such upload.");
});

app.MapPut("/api/store/uploads/v1/{uploadId}/parts/{part}", async (string uploadId, int part, HttpRequest request) =>
{
    using var buffer = new MemoryStream();
    await request.Body.CopyToAsync(buffer);
    var bytes = buffer.ToArray();
    lock (state)
    {
        if (FindUpload(uploadId) is not { } upload) return Fail(404, "unknown_upload", "No such upload.");
        if (upload.Status != "uploading") return Fail(409, "upload_closed", $"The upload is {upload.Status}.");
        var length = part == upload.PartCount ? upload.ExpectedBytes - (long)(part - 1) * Upload.PartSize : Upload.PartSize;
        if (part < 1 || part > upload.PartCount || bytes.Length != length
            || request.Headers["X-Part-SHA256"] != Convert.ToHexStringLower(SHA256.HashData(bytes)))
            return Fail(400, "invalid_part", "Send a part number within the upload, at that part's length, with the SHA-256 of its bytes.");
        upload.Parts[part] = bytes;
        return Ok(upload);
    }
});

app.MapPost("/api/store/uploads/v1/{uploadId}/complete", (string uploadId) =>
{
    lock (state)
    {
        if (FindUpload(uploadId) is not { } upload) return Fail(404, "unknown_upload", "No such upload.");
        if (upload.JobId is null)
        {
            if (upload.Parts.Count < upload.PartCount) return Fail(409, "parts_missing", "Send every part before completing the upload.");
            (upload.Status, upload.JobId) = ("processing", ++jobs);
        }
        return Ok(upload);
    }
});

app.MapFallback(() => Fail(404, "not_found", "No such endpoint."));
app.Run();

int? Game(string? id) => games.FirstOrDefault(game => game["id"]!.ToJsonString() == id)?["id"]!.GetValue<int>();
Upload? FindUpload(string id) => Guid.TryParse(id, out var uploadId) ? uploads.GetValueOrDefault(uploadId) : null;
static string? Text(JsonObject? body, string name) => body?[name] is JsonValue value && value.TryGetValue<string>(out var text) ? text : null;
// The data is copied into the reply at once, so a later change cannot alter a reply being sent or replayed.
static IResult Ok(object data, int status = 200) => Results.Json(new JsonObject { ["data"] = JsonSerializer.SerializeToNode(data, JsonSerializerOptions.Web) }, statusCode: status);
static IResult Fail(int status, string code, string message) => Results.Json(new JsonObject { ["error"] = new JsonObject { ["code"] = code, ["message"] = message } }, statusCode: status);

sealed class Upload(Guid uploadId, long expectedBytes)
{
    public const int PartSize = 1_048_576;
    public Guid UploadId => uploadId;
    public string Status { get; set; } = "uploading";
    public long ExpectedBytes => expectedBytes;
    public int PartSizeBytes => PartSize;
    public int PartCount => (int)((expectedBytes + PartSize - 1) / PartSize);
    public int[] ReceivedParts => [.. Parts.Keys.Order()];
    public int? JobId { get; set; }
    [System.Text.Json.Serialization.JsonIgnore] public Dictionary<int, byte[]> Parts { get; } = [];
}
