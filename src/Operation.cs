/*
 * Loads the embedded operation manifest, prints help text from it, and turns an operation's named
 * JSON arguments into an HTTP request. OperationCatalog.Load checks the manifest version against
 * Program.Version, and ShowHelp and the lookups search its operations by Name or Command. Each
 * Operation reads its argument types and its required list from the tool's inputSchema. Bind
 * checks every argument against its binding before placing it in the route, the query string or
 * the JSON body. ArgumentBinding gives the command-line flag for each argument name.
 */
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace AlbeTo;

internal sealed record OperationCatalog(string Version, Operation[] Operations)
{
    public static OperationCatalog Load()
    {
        using var manifest = typeof(OperationCatalog).Assembly.GetManifestResourceStream("operations.v2.json")
            ?? throw new InvalidDataException("The CLI operation manifest is missing.");
        var catalog = JsonSerializer.Deserialize<OperationCatalog>(manifest, JsonSerializerOptions.Web);
        // A null result, a version other than this release, or an empty operation list all reject
        // the manifest.
        if (catalog?.Version != Program.Version || catalog.Operations.Length == 0)
            throw new InvalidDataException("The operation manifest does not match this CLI release.");
        return catalog;
    }

    public Operation? Named(string name) => Operations.FirstOrDefault(operation => operation.Name == name);

    public Operation? Command(string command) => Operations.FirstOrDefault(operation => operation.Command == command);

    public bool ShowHelp(string[] words)
    {
        if (words.Length == 0)
        {
            Console.WriteLine("bellario <group> <action> [--input <file|->] [--field value ...]\r\nbellario tools list | describe <name> | call <name> [--input <file|->]\r\nbellario <group> [<action>] --help\r\nbellario --version\r\n\r\nCommands");
            // Groups the commands by their first word and joins each one's second word with
            // commas, so "a x" and "a y" print as one "a" row listing "x, y". "uploads resume" is
            // added to this listing by hand.
            foreach (var group in Operations.Select(op => op.Command).Append("uploads resume").Order(StringComparer.Ordinal).GroupBy(entry => entry.Split(' ')[0]))
                Console.WriteLine($"  {group.Key,-14} {string.Join(", ", group.Select(entry => entry.Split(' ')[1]))}");
            Console.WriteLine("\r\nSet BELLARIO_API_ORIGIN and either BELLARIO_API_KEY or BELLARIO_ACCESS_TOKEN for API calls.\r\nSupply named arguments as JSON through a file, stdin or individual flags.\r\nAPI calls write the store's JSON envelope to stdout and diagnostics to stderr.");
            return true;
        }
        if (words is ["tools"])
        {
            Console.WriteLine("bellario tools list\nbellario tools describe <name>\nbellario tools call <name> [--input <file|->]");
            return true;
        }
        if (words is ["uploads", "resume"])
        {
            Console.WriteLine("bellario uploads resume --upload-id <uuid> --file <build.zip>\nSend the missing parts of this archive and print upload status. Use 'uploads complete' to queue packaging.");
            return true;
        }

        // Joins the words into one command string so "news list" matches an operation's Command
        // exactly.
        var command = string.Join(' ', words);
        if (Command(command) is { } operation)
        {
            Console.WriteLine($"bellario {command} [--input <file|->]\n{operation.Method} {operation.Path}\n{(string)operation.Tool["description"]!}");
            foreach (var binding in operation.Bindings)
                Console.WriteLine($"  {binding.Flag} <{operation.ArgumentType(binding.Name) ?? "JSON"}>{(operation.Schema["required"] is { } required && required.AsArray().Any(key => (string?)key == binding.Name) ? " (required)" : "")}  {(string?)operation.Schema["properties"]![binding.Name]?["description"]}");
            Console.WriteLine($"Use 'bellario tools describe {operation.Name}' for the full JSON schema.");
            return true;
        }
        // A one-word group such as "uploads" lists every command that begins with that word and a
        // space. Longer unmatched commands return false.
        if (words.Length != 1) return false;
        var descendants = Operations.Select(op => op.Command).Append("uploads resume").Where(candidate => candidate.StartsWith(command + " ", StringComparison.Ordinal)).Order(StringComparer.Ordinal).ToArray();
        foreach (var descendant in descendants) Console.WriteLine("bellario " + descendant);
        return descendants.Length > 0;
    }
}

internal sealed record Operation(string Command, JsonObject Tool, string Method, string Path, ArgumentBinding[] Bindings)
{
    public string Name => Tool["name"]!.GetValue<string>();
    public JsonNode Schema => Tool["inputSchema"]!;

    /// <summary>
    /// Takes the first anyOf branch if there is one. A type array such as ["string","null"] yields
    /// its first non-null entry, "string". A name missing from the schema's properties throws
    /// NullReferenceException.
    /// </summary>
    public string? ArgumentType(string name)
    {
        var property = Schema["properties"]![name]!;
        var type = property["anyOf"]?[0] ?? property;
        return type["type"] is JsonArray types
            ? types.Select(type => (string?)type).FirstOrDefault(type => type != "null")
            : (string?)type["type"];
    }

    public HttpRequestMessage Bind(JsonObject arguments)
    {
        // Every argument must match a binding, so a misspelt name fails before any request is
        // built.
        foreach (var (name, _) in arguments)
            if (!Bindings.Any(binding => binding.Name == name))
                throw new ArgumentException($"Unknown argument '{name}'. See 'bellario {Command} --help'.");

        var requestPath = Path;
        var query = new List<string>();
        HttpContent? body = null;
        foreach (var binding in Bindings)
        {
            var has = arguments.TryGetPropertyValue(binding.Name, out var value);
            // A null value covers both an absent key and an explicit JSON null, and required
            // arguments reject both. Only an explicit null for a body binding goes on, and it
            // sends "null" as the body.
            if (value is null)
            {
                if (Schema["required"] is JsonArray required && required.Any(key => (string?)key == binding.Name))
                    throw new ArgumentException($"Argument '{binding.Name}' is required.");
                if (!has || binding.Source != "body") continue;
            }
            else
            {
                var kind = value.GetValueKind();
                // A type not listed here, or no type at all, accepts any JSON kind.
                var validKind = ArgumentType(binding.Name) switch
                {
                    "object" => kind == JsonValueKind.Object,
                    "array" => kind == JsonValueKind.Array,
                    "integer" or "number" => kind == JsonValueKind.Number,
                    "boolean" => kind is JsonValueKind.True or JsonValueKind.False,
                    "string" => kind == JsonValueKind.String,
                    _ => true,
                };
                if (!validKind) throw new ArgumentException($"Argument '{binding.Name}' must be a JSON {ArgumentType(binding.Name)}.");
            }

            switch (binding.Source)
            {
                case "body":
                    body = new StringContent(value?.ToJsonString() ?? "null", Encoding.UTF8, "application/json");
                    break;
                case "route":
                    var raw = Scalar(value!, binding.Name);
                    // Route values must form one path segment, so ".." or "a/b" cannot change the
                    // request path. The value is percent-escaped into the placeholder, which is
                    // matched case-insensitively.
                    if (raw is "" or "." or ".." || raw.Contains('/') || raw.Contains('\\'))
                        throw new ArgumentException($"Argument '{binding.Name}' must be a single path segment.");
                    requestPath = requestPath.Replace("{" + binding.HttpName + "}", Uri.EscapeDataString(raw), StringComparison.OrdinalIgnoreCase);
                    break;
                case "query":
                    // An array argument repeats the key, so tags [1,2] with HttpName tags gives
                    // tags=1&tags=2.
                    if (value is JsonArray manyValue)
                        foreach (var item in manyValue) AddQuery(item);
                    else AddQuery(value!);
                    break;
                default:
                    throw new InvalidDataException("The CLI manifest contains an unsupported HTTP binding.");
            }

            void AddQuery(JsonNode item) => query.Add(Uri.EscapeDataString(binding.HttpName) + "=" + Uri.EscapeDataString(Scalar(item, binding.Name)));
        }
        if (query.Count > 0) requestPath += "?" + string.Join('&', query);
        return new HttpRequestMessage(new HttpMethod(Method), requestPath) { Content = body };
    }

    /// <summary>
    /// A string is used as its text, and other JSON values such as 5 or true use their JSON text
    /// "5" or "true". Objects and arrays are not JsonValue, so they throw.
    /// </summary>
    private static string Scalar(JsonNode value, string name) =>
        (value as JsonValue)?.TryGetValue<string>(out var text) == true && text is not null
            ? text
            : (value as JsonValue)?.ToJsonString() ?? throw new ArgumentException($"Argument '{name}' needs a scalar value.");
}

/// <summary>
/// Source says where Bind places the value: body, route or query. HttpName is the route placeholder
/// or query key used there.
/// </summary>
internal sealed record ArgumentBinding(string Name, string Source, string HttpName)
{
    /// <summary>
    /// A name such as "gameId" gives the flag "--game-id".
    /// </summary>
    public string Flag => "--" + JsonNamingPolicy.KebabCaseLower.ConvertName(Name);
}
