/*
 * Keeps one JSON object request body as fixed bytes with its idempotency key, checking key, size
 * and object shape once at construction.
 */
using System.Text;
using System.Text.Json;
using Companion.Core;

namespace Companion.Agent;

public sealed class JsonMutation
{
    private readonly byte[] _bytes;

    public string IdempotencyKey { get; }

    public JsonMutation(string idempotencyKey, ReadOnlySpan<byte> exactJson)
    {
        // Key must be 8 to 128 printable ASCII characters.
        Guard.Check(
            idempotencyKey is not null
                && idempotencyKey.Length >= 8
                && idempotencyKey.Length <= 128
                && idempotencyKey.All(c => c >= 0x20 && c <= 0x7E),
            "幂等键无效");
        Guard.Check(exactJson.Length is > 0 and <= 524288, "请求超过大小限制");
        _bytes = exactJson.ToArray();
        // Runs after _bytes is set, since Read parses those bytes.
        Guard.Check(Read<JsonElement>().ValueKind == JsonValueKind.Object, "请求必须是 JSON 对象");
        IdempotencyKey = idempotencyKey!;
    }

    public static JsonMutation Create<T>(string idempotencyKey, T body) =>
        new(idempotencyKey, Encoding.UTF8.GetBytes(ContractJson.Serialize(body!)));

    /// <summary>
    /// Hands out a clone so the stored body cannot be changed.
    /// </summary>
    public byte[] CopyExactJson() => (byte[])_bytes.Clone();

    internal ByteArrayContent Content() => new(_bytes);

    internal T Read<T>() => Guard.Decode<T>(_bytes, 524288);

    public override string ToString() => "已固定的控制面请求";
}
