/*
 * Turns command-line words into a catalog operation or a built-in command, runs it against the
 * store, prints the JSON reply on standard output and maps the outcome to an exit code. The codes
 * are 0 for success, 1 for a failed reply or a transport or store error, 2 for bad usage or input,
 * and 3 for a write whose outcome is unknown. Ctrl+C cancels a shared token rather than ending the
 * process. The local Reply function opens the store connection and stores its credential in a
 * captured variable. From then on, Redact and Write blank that credential out of every message and
 * printed reply.
 */
using System.Text.Json;
using System.Text.Json.Nodes;

namespace AlbeTo;

static class Program
{
    /// <summary>
    /// Keeps only the text before any '+', so '1.4.0+abc123' prints as '1.4.0'. Single throws if
    /// the assembly does not carry exactly one such attribute.
    /// </summary>
    internal static readonly string Version = typeof(Program).Assembly
        .GetCustomAttributes(typeof(System.Reflection.AssemblyInformationalVersionAttribute), false)
        .OfType<System.Reflection.AssemblyInformationalVersionAttribute>()
        .Single().InformationalVersion.Split('+')[0];

    static async Task<int> Main(string[] args)
    {
        using var cancel = new CancellationTokenSource();
        // Setting e.Cancel keeps the process alive, so pending requests see the token and the
        // catch blocks below still choose the exit code.
        Console.CancelKeyPress += (_, e) => { e.Cancel = true; cancel.Cancel(); };
        // Set by Reply once a store connection exists.
        string? credential = null;
        try
        {
            if (args is ["--version"])
            {
                Console.WriteLine(Version);
                return 0;
            }
            var catalog = OperationCatalog.Load();
            // No arguments shows general help. A trailing --help shows help for the words before
            // it, so 'group action --help' asks about ['group', 'action']. A topic that ShowHelp
            // does not recognize ends in Unknown with exit 2.
            if (args is [] or [.., "--help"]) return catalog.ShowHelp(args is [] ? args : args[..^1]) ? 0 : Unknown(2);
            switch (args)
            {
                case ["tools", "list"]:
                    // Each tool node is deep-cloned because a JsonNode can have only one parent,
                    // and these nodes already belong to their operations.
                    Write(new JsonObject { ["tools"] = new JsonArray([.. catalog.Operations.Select(operation => operation.Tool.DeepClone())]) }, null);
                    return 0;
                case ["tools", "describe", var name]:
                    if (catalog.Named(name) is not { } described) return Unknown(2);
                    Write(described.Tool, null);
                    return 0;
                case ["uploads", "resume", .. var rest]:
                    var options = CommandArguments.Options(rest);
                    // Exactly these two options must be present, so an extra or misspelled option
                    // is rejected rather than ignored.
                    if (options.Count != 2 || !options.TryGetValue("--upload-id", out var rawId) || !options.TryGetValue("--file", out var file))
                        throw new ArgumentException("Supply exactly --upload-id <uuid> and --file <build.zip>.");
                    if (!Guid.TryParse(rawId, out var uploadId)) throw new ArgumentException("--upload-id must be a UUID.");
                    return await Reply(catalog, store => UploadTransfer.Resume(store, uploadId, file, cancel.Token));
            }
            // 'tools call <name>' looks the operation up by its tool name. Any other input uses
            // its first two words as the command key, and the remaining words become that
            // command's arguments.
            var (operation, words) = args switch
            {
                ["tools", "call", var name, .. var rest] => (catalog.Named(name), rest),
                [var group, var action, .. var rest] => (catalog.Command($"{group} {action}"), rest),
                _ => (null, args),
            };
            if (operation is null) return Unknown(2);
            var arguments = await CommandArguments.Read(operation, words, cancel.Token);
            return await Reply(catalog, async store => await store.Call(operation, arguments, cancel.Token));
        }
        catch (UncertainWrite uncertain)
        {
            // A partial reply from the store still goes to standard output, and the recovery hint
            // goes to standard error.
            if (uncertain.Reply is { } reply) Write(reply.Json, credential);
            Console.Error.WriteLine(Redact(uncertain.Recovery, credential));
            return 3;
        }
        // JSON that fails to parse before the store is reached is the user's input; afterwards it
        // is the store's reply.
        catch (Exception error) when (error is ArgumentException or IOException || error is JsonException && credential is null)
        {
            Console.Error.WriteLine(Redact(error.Message, credential));
            return 2;
        }
        catch (Exception error) when (error is HttpRequestException or InvalidDataException or JsonException or OperationCanceledException)
        {
            // This catch is reached only after the input-error filter above, so a JsonException
            // lands here only once a credential exists.
            Console.Error.WriteLine(Redact(error.Message, credential));
            return 1;
        }

        // The credential is known from here on, so the reply and every later message are redacted.
        async Task<int> Reply(OperationCatalog catalog, Func<StoreConnection, Task<ApiReply?>> call)
        {
            using var store = new StoreConnection(catalog);
            // The credential is assigned before the call, so exceptions thrown by the call are
            // redacted too. A later JsonException also moves from the input-error exit 2 to the
            // store-error exit 1.
            credential = store.Credential;
            var reply = await call(store);
            if (reply is not null) Write(reply.Json, credential);
            // A reply with Success false is still printed but exits 1, and a null reply also
            // counts as failure.
            return reply is { Success: true } ? 0 : 1;
        }
    }

    static string Redact(string text, string? credential)
    {
        // Every ordinal occurrence is replaced. Before a connection exists the text passes through
        // unchanged.
        return credential is null ? text : text.Replace(credential, "[redacted]", StringComparison.Ordinal);
    }

    static int Unknown(int code)
    {
        Console.Error.WriteLine($"Unknown action in AlbeTo {Version}. See 'bellario --help'. For a newer server action, upgrade to the CLI release published with that API at /api/store/developers/v1/packages (id 'cli').");
        return code;
    }

    static void Write(JsonNode result, string? credential)
    {
        var json = result.ToJsonString();
        // ToJsonString escapes some characters, so the search uses the credential's JSON-encoded
        // form. The document is rebuilt only when that form appears.
        if (credential is not null
            && json.Contains(JsonEncodedText.Encode(credential).ToString(), StringComparison.Ordinal))
        {
            // Reparsing gives unescaped strings, so Redact can match the raw credential inside
            // property names and string values.
            using var document = JsonDocument.Parse(json);
            using var stream = new MemoryStream();
            using var writer = new Utf8JsonWriter(stream);
            WriteRedacted(writer, document.RootElement, credential);
            // Utf8JsonWriter buffers its output, so it must flush before ToArray, or the tail
            // would be missing.
            writer.Flush();
            json = System.Text.Encoding.UTF8.GetString(stream.ToArray());
        }
        Console.WriteLine(json);
    }

    /// <summary>
    /// Recursively copies the tree, redacting property names and string values and writing numbers,
    /// booleans and nulls unchanged.
    /// </summary>
    static void WriteRedacted(Utf8JsonWriter output, JsonElement value, string? credential)
    {
        switch (value.ValueKind)
        {
            case JsonValueKind.Object:
                output.WriteStartObject();
                foreach (var property in value.EnumerateObject())
                {
                    output.WritePropertyName(Redact(property.Name, credential));
                    WriteRedacted(output, property.Value, credential);
                }
                output.WriteEndObject();
                break;
            case JsonValueKind.Array:
                output.WriteStartArray();
                foreach (var item in value.EnumerateArray())
                    WriteRedacted(output, item, credential);
                output.WriteEndArray();
                break;
            case JsonValueKind.String:
                output.WriteStringValue(Redact(value.GetString()!, credential));
                break;
            default:
                value.WriteTo(output);
                break;
        }
    }
}
