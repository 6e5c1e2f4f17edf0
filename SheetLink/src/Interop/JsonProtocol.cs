/*
 * Holds one shared serializer configuration so every panel message uses camelCase names, reads
 * properties in any casing, and writes enums as their names rather than numbers.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace SheetLink.Interop;

internal static class JsonProtocol
{
    public static readonly JsonSerializerOptions Options = Create();

    private static JsonSerializerOptions Create()
    {
        var options = new JsonSerializerOptions
        {
            PropertyNameCaseInsensitive = true,
            PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        };
        options.Converters.Add(new JsonStringEnumConverter());
        return options;
    }

    public static string Serialize(object value) => JsonSerializer.Serialize(value, Options);
}
