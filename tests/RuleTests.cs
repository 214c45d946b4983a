/*
 * Tests the argument rules in process against the loaded catalog: how options pair up, how flags
 * merge with an --input file, the checks Bind applies, and how it encodes path, query and body.
 */
using System.Text.Json;
using System.Text.Json.Nodes;

namespace AlbeTo.Tests;

public class RuleTests
{
    static readonly OperationCatalog Catalog = OperationCatalog.Load();
    static readonly Operation NewsList = Catalog.Command("news list")!;

    [Fact]
    public void OptionsComeInPairsOnce()
    {
        // Each flag maps to the value that follows it.
        Assert.Equal("2", CommandArguments.Options(["--a", "1", "--b", "2"])["--b"]);
        // A flag with no value, a value with no leading dashes and a repeated flag each throw.
        Assert.Throws<ArgumentException>(() => CommandArguments.Options(["--a", "1", "--b"]));
        Assert.Throws<ArgumentException>(() => CommandArguments.Options(["a", "1"]));
        Assert.Throws<ArgumentException>(() => CommandArguments.Options(["--a", "1", "--a", "2"]));
    }

    [Fact]
    public async Task FlagsJoinTheJsonInput()
    {
        // The same digits become the number 7 for gameId here and stay the string "42" for
        // uploadId below.
        var arguments = await CommandArguments.Read(NewsList, ["--input", Cli.File("""{"limit": 2}"""), "--game-id", "7"], default);
        Assert.Equal(7, (int)arguments["gameId"]!);
        var status = await CommandArguments.Read(Catalog.Named("get_build_status")!, ["--input", Cli.File("{}"), "--upload-id", "42"], default);
        Assert.Equal("42", (string)status["uploadId"]!);
        // A flag for a key that is already in the input file throws instead of overriding it.
        await Assert.ThrowsAsync<ArgumentException>(() => CommandArguments.Read(NewsList, ["--input", Cli.File("""{"gameId": 1}"""), "--game-id", "7"], default));
        await Assert.ThrowsAsync<ArgumentException>(() => CommandArguments.Read(NewsList, ["--input", Cli.File("{}"), "--page", "2"], default));
        // A property repeated in the input file is a JSON error, not a silent last-one-wins.
        await Assert.ThrowsAnyAsync<JsonException>(() => CommandArguments.Read(NewsList, ["--input", Cli.File("""{"gameId": 1, "gameId": 2}""")], default));
    }

    [Fact]
    public void BindRejectsBadArguments()
    {
        // Bind rejects a missing gameId, a null, a string where a number is expected, and an
        // unknown property.
        Assert.Throws<ArgumentException>(() => NewsList.Bind(new JsonObject { ["limit"] = 1 }));
        Assert.Throws<ArgumentException>(() => NewsList.Bind(new JsonObject { ["gameId"] = null }));
        Assert.Throws<ArgumentException>(() => NewsList.Bind(new JsonObject { ["gameId"] = "7" }));
        Assert.Throws<ArgumentException>(() => NewsList.Bind(new JsonObject { ["gameId"] = 7, ["page"] = 1 }));
        // An empty segment, "..", or a value containing a slash or backslash is refused before it
        // can enter the path.
        foreach (var segment in new[] { "", "..", "a/b", "a\\b" })
            Assert.Throws<ArgumentException>(() => Catalog.Named("get_build_status")!.Bind(new JsonObject { ["uploadId"] = segment }));
    }

    [Fact]
    public async Task BindBuildsTheRequest()
    {
        using var status = Catalog.Named("get_build_status")!.Bind(new JsonObject { ["uploadId"] = "a b?" });
        // Unsafe characters in a path value are percent-escaped: a space becomes %20 and ? becomes
        // %3F.
        Assert.Equal("/api/store/uploads/v1/a%20b%3F", status.RequestUri!.OriginalString);
        var tool = JsonNode.Parse("""{"name": "tag", "inputSchema": {"properties": {"tag": {"type": "array"}, "note": {"type": "object"}}}}""")!.AsObject();
        // A hand-built operation, with one argument sent in the query and one in the body, lets
        // Bind be checked outside the catalog.
        var tagged = new Operation("notes tag", tool, "POST", "/notes", [new("tag", "query", "tag"), new("note", "body", "note")]);
        using var request = tagged.Bind(new JsonObject { ["tag"] = new JsonArray("a b", 2), ["note"] = null });
        // An array query value repeats the key once per element, and the number 2 is written as
        // text.
        Assert.Equal("/notes?tag=a%20b&tag=2", request.RequestUri!.OriginalString);
        // A null body argument is sent as the JSON literal null, not as an empty body.
        Assert.Equal("null", await request.Content!.ReadAsStringAsync());
    }
}
