using System.Text.Json;
using System.Text.Json.Nodes;

namespace AlbeTo;

static class Program
{
    /// <summary>
    /// Drops any build metadata after '+', so "1.4.0+abc123" prints as "1.4.0"; Single() throws at
    /// startup if the attribute is absent.
    /// </summary>
    internal static readonly string Version = typeof(Program).Assembly
        .GetCustomAttributes(typeof(System.Reflection.AssemblyInformationalVersionAttribute), false)
        .OfType<System.Reflection.AssemblyInformationalVersionAttribute>()
        .Single().InformationalVersion.Split('+')[0];

    static string Redact(string text, string? credential)
    {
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
        // Checks for the JSON-escaped form because a credential containing a quote or backslash
        // appears escaped in the serialized text; the tree is rebuilt only when a match is found.
        if (credential is not null
            && json.Contains(JsonEncodedText.Encode(credential).ToString(), StringComparison.Ordinal))
        {
            using var document = JsonDocument.Parse(json);
            using var stream = new System.IO.MemoryStream();
            using var writer = new Utf8JsonWriter(stream);
            WriteRedacted(writer, document.RootElement, credential);
            writer.Flush();
            json = System.Text.Encoding.UTF8.GetString(stream.ToArray());
        }
        Console.WriteLine(json);
    }

    /// <summary>
    /// Rewrites the document node by node so replacement happens on unescaped property names and
    /// string values, keeping the output valid JSON.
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
            // Numbers, booleans and null are copied unchanged; only string content can carry the
            // credential.
            default:
                value.WriteTo(output);
                break;
        }
    }
}
