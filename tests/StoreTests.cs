using System.Net;
using System.Net.Sockets;
using System.Text.Json.Nodes;

namespace AlbeTo.Tests;

[Collection("store")]
public class GamesAndNewsTests(Store store)
{
    [Fact]
    public void CreateGameReplaysItsRequestId()
    {
        var game = $$"""{"requestId": "{{Guid.NewGuid()}}", "title": "Moth Lantern"}""";
        var (code, output, _) = store.Run("games", "create", "--game", game);
        Assert.Equal(0, code);
        Assert.Equal("Moth Lantern", (string)Cli.Data(output)["title"]!);
        // Sending the same requestId again prints exactly the same output, since the store replays
        // its first reply.
        Assert.Equal(output, store.Run("games", "create", "--game", game).Out);
    }

    [Fact]
    public void NewsListShowsTheNewestPost()
    {
        var game = store.Game("Harbor");
        store.Run("news", "post", "--game-id", game, "--news", """{"title": "Beta", "body": "Open now."}""");
        Assert.Equal(0, store.Run("news", "post", "--game-id", game, "--news", """{"title": "Launch", "body": "Out today."}""").Code);
        // News comes newest first, so a limit of 1 keeps only "Launch".
        var posts = Cli.Data(store.Run("news", "list", "--game-id", game, "--limit", "1").Out).AsArray();
        Assert.Equal("Launch", (string)Assert.Single(posts)!["title"]!);
    }

    [Fact]
    public void ToolsCallTakesAnInputFile()
    {
        // $$$ keeps the JSON braces literal, while the triple-braced expression is interpolated.
        var (code, output, _) = store.Run("tools", "call", "create_game", "--input", Cli.File($$$"""{"game": {"requestId": "{{{Guid.NewGuid()}}}", "title": "Kiln"}}"""));
        Assert.Equal(0, code);
        Assert.Equal("Kiln", (string)Cli.Data(output)["title"]!);
    }

    [Fact]
    public void FailuresAndCredentials()
    {
        var unknown = store.Run("news", "list", "--game-id", "999999");
        // A store error exits with 1 and prints the store's error object on standard output.
        Assert.Equal(1, unknown.Code);
        Assert.Equal("unknown_game", (string)JsonNode.Parse(unknown.Out)!["error"]!["code"]!);
        // The wrong key is refused by the store's key check, which answers "unauthorized".
        var refused = Cli.Run(new() { ["BELLARIO_API_ORIGIN"] = store.Origin, ["BELLARIO_API_KEY"] = "wrong-key" }, "news", "list", "--game-id", "1");
        Assert.Equal(1, refused.Code);
        Assert.Equal("unauthorized", (string)JsonNode.Parse(refused.Out)!["error"]!["code"]!);

        var game = store.Game("Vault");
        var posted = store.Run("news", "post", "--game-id", game, "--news", $$"""{"title": "key {{Store.Key}}", "body": "Oops."}""");
        Assert.Equal(0, posted.Code);
        // The printed title has the key masked; the listing fetched below with the key as a bearer
        // token shows the same masked title.
        Assert.Equal("key [redacted]", (string)Cli.Data(posted.Out)["title"]!);
        var token = Cli.Run(new() { ["BELLARIO_API_ORIGIN"] = store.Origin, ["BELLARIO_ACCESS_TOKEN"] = Store.Key }, "news", "list", "--game-id", game);
        Assert.Equal(0, token.Code);
        Assert.Equal("key [redacted]", (string)Cli.Data(token.Out)[0]!["title"]!);
    }
}

[Collection("store")]
public class UploadTests(Store store)
{
    (string Id, string File) Begin(int size)
    {
        // An empty temp file only supplies a path, which the next line fills with random bytes.
        var archive = Cli.File("");
        System.IO.File.WriteAllBytes(archive, System.Security.Cryptography.RandomNumberGenerator.GetBytes(size));
        var upload = $$"""{"requestId": "{{Guid.NewGuid()}}", "gameId": {{store.Game("Dunes")}}, "sizeBytes": {{size}}}""";
        return ((string)Cli.Data(store.Run("uploads", "begin", "--upload", upload).Out)["uploadId"]!, archive);
    }

    [Fact]
    public void UploadFlow()
    {
        // 2,621,440 bytes with parts of 1,048,576 gives 3 parts, the last one 524,288 bytes long.
        var (id, archive) = Begin(2_621_440);
        var resumed = store.Run("uploads", "resume", "--upload-id", id, "--file", archive);
        Assert.Equal(0, resumed.Code);
        Assert.Equal([1, 2, 3], Cli.Data(resumed.Out)["receivedParts"]!.AsArray().Select(part => (int)part!));
        var completed = store.Run("uploads", "complete", "--upload-id", id);
        Assert.Equal(0, completed.Code);
        Assert.NotNull(Cli.Data(completed.Out)["jobId"]);
        Assert.Equal("processing", (string)Cli.Data(store.Run("uploads", "status", "--upload-id", id).Out)["status"]!);
        // A finished upload is answered with its status; a part sent now would be refused.
        var again = store.Run("uploads", "resume", "--upload-id", id, "--file", archive);
        Assert.Equal((0, completed.Out), (again.Code, again.Out));
    }

    [Fact]
    public void UploadErrors()
    {
        var (id, _) = Begin(1_500_000);
        // A 5-byte file against a declared 1,500,000 bytes (2 parts) exits 2, and completing
        // afterwards finds parts missing.
        Assert.Equal(2, store.Run("uploads", "resume", "--upload-id", id, "--file", Cli.File("short")).Code);
        var early = store.Run("uploads", "complete", "--upload-id", id);
        Assert.Equal(1, early.Code);
        Assert.Equal("parts_missing", (string)JsonNode.Parse(early.Out)!["error"]!["code"]!);

        // Starting and stopping a listener yields a loopback port that has nothing listening on
        // it.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var closed = $"http://127.0.0.1:{((IPEndPoint)listener.LocalEndpoint).Port}";
        listener.Stop();
        var lost = Cli.Run(new() { ["BELLARIO_API_ORIGIN"] = closed, ["BELLARIO_API_KEY"] = Store.Key }, "uploads", "complete", "--upload-id", id);
        // An unreachable store exits 3, and standard error names the uploads status command.
        Assert.Equal(3, lost.Code);
        Assert.Contains("bellario uploads status", lost.Err);
    }
}
