/*
 * Turns a command's trailing words into one JSON object of named arguments. A JSON object read
 * from --input or from redirected stdin forms the base. Each remaining --flag value pair is then
 * mapped through the operation's bindings onto its argument name. A flag value stays a string when
 * the schema says string and is parsed as JSON otherwise, so --count 5 becomes the number 5.
 */
using System.Text.Json;
using System.Text.Json.Nodes;

namespace AlbeTo;

internal static class CommandArguments
{
    private static readonly JsonDocumentOptions JsonOptions = new() { AllowDuplicateProperties = false };

    public static Dictionary<string, string> Options(string[] words)
    {
        var options = new Dictionary<string, string>(StringComparer.Ordinal);
        // Words are read in pairs, so an odd count or a pair that does not start with -- fails.
        // For example, [--a, 1, --b] throws at i = 2.
        for (var i = 0; i < words.Length; i += 2)
        {
            if (!words[i].StartsWith("--", StringComparison.Ordinal) || i + 1 >= words.Length)
                throw new ArgumentException("Supply each option as --name followed by a value.");
            if (!options.TryAdd(words[i], words[i + 1]))
                throw new ArgumentException($"Option '{words[i]}' was supplied twice.");
        }
        return options;
    }

    public static async Task<JsonObject> Read(Operation operation, string[] words, CancellationToken ct)
    {
        var options = Options(words);
        options.Remove("--input", out var path);
        var arguments = new JsonObject();
        if (path is not null || Console.IsInputRedirected)
        {
            string raw;
            if (path is null or "-")
            {
                using var reader = new StreamReader(Console.OpenStandardInput(), System.Text.Encoding.UTF8);
                raw = await reader.ReadToEndAsync(ct);
            }
            else raw = await File.ReadAllTextAsync(path, System.Text.Encoding.UTF8, ct);
            // Empty redirected stdin with no --input gives an empty object, but a file named by
            // --input must hold a JSON object.
            if (path is not null || !string.IsNullOrWhiteSpace(raw))
                arguments = JsonNode.Parse(raw, null, JsonOptions) as JsonObject
                    ?? throw new ArgumentException("Supply named arguments as a JSON object.");
        }

        foreach (var (flag, raw) in options)
        {
            var binding = operation.Bindings.FirstOrDefault(candidate => candidate.Flag == flag)
                ?? throw new ArgumentException($"Unknown option '{flag}'. See 'bellario {operation.Command} --help'.");
            // A flag cannot override a value already given in the JSON input.
            if (arguments.ContainsKey(binding.Name)) throw new ArgumentException($"Argument '{binding.Name}' was supplied twice.");
            arguments[binding.Name] = operation.ArgumentType(binding.Name) == "string"
                ? JsonValue.Create(raw)
                : JsonNode.Parse(raw, null, JsonOptions);
        }
        return arguments;
    }
}
