using System.Diagnostics;
using System.Text.Json.Nodes;

namespace AlbeTo.Tests;

/// <summary>
/// Runs the built programs beside the tests as a user does: a child process with its own
/// environment and its standard input closed.
/// </summary>
static class Cli
{
    public static (int Code, string Out, string Err) Run(Dictionary<string, string?> settings, params string[] args)
    {
        using var process = Start("bellario.dll", args, settings);
        // Closing input right away means a program that reads standard input meets end of stream
        // instead of waiting.
        process.StandardInput.Close();
        // Standard error is drained in the background while standard output is read to its end, so
        // neither full pipe can stall the child.
        var error = process.StandardError.ReadToEndAsync();
        var output = process.StandardOutput.ReadToEnd();
        process.WaitForExit();
        return (process.ExitCode, output, error.Result);
    }

    public static Process Start(string program, string[] args, Dictionary<string, string?> settings)
    {
        var start = new ProcessStartInfo("dotnet") { RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true };
        start.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, program));
        foreach (var arg in args) start.ArgumentList.Add(arg);
        // Inherited store settings are removed so that each test sees only what it passes; the
        // settings are applied afterwards, so they win.
        foreach (var name in new[] { "BELLARIO_API_ORIGIN", "BELLARIO_API_KEY", "BELLARIO_ACCESS_TOKEN" }) start.Environment.Remove(name);
        foreach (var (name, value) in settings) start.Environment[name] = value;
        return Process.Start(start)!;
    }

    public static string File(string text)
    {
        var path = Path.GetTempFileName();
        System.IO.File.WriteAllText(path, text);
        return path;
    }

    public static JsonNode Data(string output) => JsonNode.Parse(output)!["data"]!;
}

/// <summary>
/// The stand-in store, started once for the run on a free loopback port.
/// </summary>
public sealed class Store : IDisposable
{
    public const string Key = "stub-key-7f3a";
    readonly Process server;
    public string Origin { get; }

    public Store()
    {
        server = Cli.Start("StoreServer.dll", ["--urls", "http://127.0.0.1:0"], new() { ["STORE_STUB_KEY"] = Key });
        string? line;
        // With port 0 the system picks the port, so the real origin is known only from this log
        // line; if output ends first, line is null and the constructor throws.
        while ((line = server.StandardOutput.ReadLine()) is not null && !line.Contains("Now listening on: ")) { }
        Origin = line?.Split("Now listening on: ")[1].Trim() ?? throw new InvalidOperationException("The stand-in store did not start.");
        // Keeps draining the server's log so it never blocks on a full pipe.
        _ = server.StandardOutput.ReadToEndAsync();
        _ = server.StandardError.ReadToEndAsync();
    }

    public (int Code, string Out, string Err) Run(params string[] args) =>
        Cli.Run(new() { ["BELLARIO_API_ORIGIN"] = Origin, ["BELLARIO_API_KEY"] = Key }, args);

    public string Game(string title) =>
        Cli.Data(Run("games", "create", "--game", $$"""{"requestId": "{{Guid.NewGuid()}}", "title": "{{title}}"}""").Out)["id"]!.ToJsonString();

    public void Dispose()
    {
        // Passing true also kills any processes the server started.
        server.Kill(true);
        server.Dispose();
    }
}

[CollectionDefinition("store")]
public class StoreCollection : ICollectionFixture<Store>;
