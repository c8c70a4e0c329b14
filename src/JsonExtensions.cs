using System.Text.Json;

namespace Galvaza.Shared.Json;

public static class JsonExtensions
{
    public static string SaveAsJson<T>(this T value) => JsonSerializer.Serialize(value);

    // The JSON literal null gives null (default).
    public static T? LoadFromThis<T>(this string json) => JsonSerializer.Deserialize<T>(json);
}
