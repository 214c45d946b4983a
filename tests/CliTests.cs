/*
 * Runs bellario without a store to check its version, help text, tool catalog and refusal of bad
 * store settings, judging each by exit code and output.
 */
using System.Text.Json.Nodes;

namespace AlbeTo.Tests;

public class CliTests
{
    [Fact]
    public void VersionAndHelp()
    {
        var version = Cli.Run([], "--version");
        Assert.Equal((0, "1.0.0"), (version.Code, version.Out.Trim()));
        var (code, help, _) = Cli.Run([]);
        Assert.Equal(0, code);
        Assert.Contains("uploads        begin, complete, resume, status", help);
        Assert.Equal(help, Cli.Run([], "--help").Out);
        Assert.Contains("bellario uploads resume", Cli.Run([], "uploads", "--help").Out);
        Assert.Contains("--game <object> (required)", Cli.Run([], "games", "create", "--help").Out);
        Assert.Contains("bellario tools describe <name>", Cli.Run([], "tools", "--help").Out);
        // Help for an unknown subcommand is not printed; it exits with code 2 like other usage
        // errors.
        Assert.Equal(2, Cli.Run([], "games", "delete", "--help").Code);
    }

    [Fact]
    public void ToolsListAndDescribe()
    {
        var tools = JsonNode.Parse(Cli.Run([], "tools", "list").Out)!["tools"]!.AsArray();
        Assert.Equal(["create_game", "list_game_news", "post_game_news", "begin_build_upload", "get_build_status", "complete_build_upload"],
            tools.Select(tool => (string)tool!["name"]!));
        // Describing one tool gives the same JSON object as that tool's entry in the list.
        Assert.True(JsonNode.DeepEquals(tools[0], JsonNode.Parse(Cli.Run([], "tools", "describe", "create_game").Out)));
        Assert.Equal(2, Cli.Run([], "tools", "describe", "delete_game").Code);
    }

    [Fact]
    public void StoreSettingsAreChecked()
    {
        const string key = "BELLARIO_API_KEY", origin = "BELLARIO_API_ORIGIN", local = "http://127.0.0.1:9";
        // The cases show that an http origin other than loopback and an origin with a path are
        // refused, that exactly one of key and token must be set, and that a non-ASCII key is
        // refused; each case exits 2 with the message on standard error.
        foreach (var (settings, message) in new (Dictionary<string, string?>, string)[]
        {
            ([], "Set BELLARIO_API_ORIGIN"),
            (new() { [origin] = "http://store.example", [key] = "k" }, "Set BELLARIO_API_ORIGIN"),
            (new() { [origin] = "https://store.example/api", [key] = "k" }, "Set BELLARIO_API_ORIGIN"),
            (new() { [origin] = local }, "exactly one"),
            (new() { [origin] = local, [key] = "k", ["BELLARIO_ACCESS_TOKEN"] = "t" }, "exactly one"),
            (new() { [origin] = local, [key] = "k\u00e9y" }, "invalid character"),
        })
        {
            // The command has no --game, yet the expected message is about settings.
            var (code, _, error) = Cli.Run(settings, "games", "create");
            Assert.Equal(2, code);
            Assert.Contains(message, error);
        }
    }
}
