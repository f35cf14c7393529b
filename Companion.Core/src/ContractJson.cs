using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Companion.Core;

/// <summary>
/// The one JSON contract of every part: snake_case names, enums as their declared names, and a
/// byte bound on every read.
/// </summary>
public static class ContractJson
{
    public const int DefaultMaximumBytes = 1024 * 1024;

    public static readonly JsonSerializerOptions Options = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.SnakeCaseLower,
        Converters = { new JsonStringEnumConverter(allowIntegerValues: false) },
    };

    public static string Serialize<T>(T value) => JsonSerializer.Serialize(value, Options);

    /// <summary>
    /// The UTF-8 size is checked before parsing; a JSON null is refused like malformed text.
    /// </summary>
    public static T Deserialize<T>(string json, int maximumBytes = DefaultMaximumBytes)
    {
        Require(json is not null && Encoding.UTF8.GetByteCount(json) <= maximumBytes, "JSON_SIZE");
        return JsonSerializer.Deserialize<T>(json, Options) ?? throw new InvalidDataException("JSON_NULL");
    }

    public static JsonElement Element<T>(T value) => JsonSerializer.SerializeToElement(value, Options);

    /// <summary>Lowercase hex SHA-256 of the text's UTF-8 bytes.</summary>
    public static string Hash(string text) => Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes(text)));

    public static void Require([DoesNotReturnIf(false)] bool condition, string code)
    {
        if (!condition) throw new InvalidDataException(code);
    }

    public static void Text([NotNull] string? value, string code, int maximum = 256) =>
        Require(!string.IsNullOrWhiteSpace(value) && value.Length <= maximum, code);

    /// <summary>
    /// Canonical unsigned decimal text: digits only, no sign, no leading zero but "0" itself.
    /// </summary>
    public static ulong U64(string? value)
    {
        Require(value is { Length: > 0 and <= 20 } && (value.Length == 1 || value[0] != '0')
            && ulong.TryParse(value, NumberStyles.None, CultureInfo.InvariantCulture, out _), "U64");
        return ulong.Parse(value, NumberStyles.None, CultureInfo.InvariantCulture);
    }
}
