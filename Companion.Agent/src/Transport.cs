/*
 * Defines the exception that carries how a failed agent-to-server call should be handled, plus
 * static guards that reject malformed input and control-plane replies by throwing that exception.
 * Guard failures carry only a message, so every flag stays false and no status is set. JSON
 * replies are strictly decoded into contract types, and artifact receipts are checked field by
 * field against their stated status.
 */
using System.Diagnostics.CodeAnalysis;
using System.Net;
using System.Text;
using System.Text.Json;
using Companion.Core;

namespace Companion.Agent;

/// <summary>Maps transport status/body into the authoritative retry distinction.</summary>
public sealed class AgentTransportException : Exception
{
 public HttpStatusCode? StatusCode { get; }
 public bool Retryable { get; }
 public bool StopSynchronization { get; }
 public bool MayHaveSucceeded { get; }
 public bool RequiresExplicitDecision { get; }
 /// <summary>Retry-After delay; zero means unavailable.</summary>
 public TimeSpan RetryAfter { get; }
 public bool RetryDelayExceedsLimit { get; }
 /// <summary>DPS has ended the capture; upload retry state is finished.</summary>
 public bool CaptureDeleted { get; }
 /// <summary>Safe DPS error identity; never a free-form server message.</summary>
 public string? ReferenceDpsErrorCode { get; }
 /// <summary>DPS has authoritatively deleted the stored combat.</summary>
 public bool CombatDeleted { get; }
 /// <summary>The stored combat's canonical-caller identity was erased; reseal before writing it again.</summary>
 public bool CombatIdentityInvalidated { get; }
 internal AgentTransportException(string message, HttpStatusCode? status = null, bool retryable = false, bool stop = false,
  bool mayHaveSucceeded = false, bool explicitDecision = false, TimeSpan? retryAfter = null, bool retryDelayExceedsLimit = false,
  bool captureDeleted = false, string? referenceDpsErrorCode = null, bool combatDeleted = false, bool combatIdentityInvalidated = false)
  : base(message)
 {
  StatusCode = status; Retryable = retryable; StopSynchronization = stop; MayHaveSucceeded = mayHaveSucceeded;
  // A missing Retry-After becomes TimeSpan.Zero, which callers read as "no delay given".
  RequiresExplicitDecision = explicitDecision; RetryAfter = retryAfter ?? TimeSpan.Zero; RetryDelayExceedsLimit = retryDelayExceedsLimit;
  // The deletion flags hold only alongside 410 Gone; for example, captureDeleted true with a 404
  // status yields CaptureDeleted false.
  CaptureDeleted = captureDeleted && status == HttpStatusCode.Gone;
  ReferenceDpsErrorCode = referenceDpsErrorCode;
  CombatDeleted = combatDeleted && status == HttpStatusCode.Gone;
  CombatIdentityInvalidated = combatIdentityInvalidated && status == HttpStatusCode.Gone;
 }
}

internal static class Guard
{
 /// <summary>
 /// DoesNotReturnIf(false) lets nullable flow analysis assume the condition held after a successful
 /// call.
 /// </summary>
 internal static void Check([DoesNotReturnIf(false)] bool value, string message)
 { if (!value) throw new AgentTransportException(message); }
 internal static void Id(Guid id) => Check(id != Guid.Empty, "标识不能为空");
 /// <summary>
 /// Fails on null, blank text, length above max, or any control character; NotNull marks value
 /// non-null afterwards.
 /// </summary>
 internal static void Text([NotNull] string? value, int max, string message) => Check(!string.IsNullOrWhiteSpace(value) && value.Length <= max && !value.Any(char.IsControl), message);
 /// <summary>
 /// Requires exactly 64 lowercase hex characters, so uppercase digests are rejected.
 /// </summary>
 internal static void Sha(string? value) => Check(value is { Length: 64 } && value.All(c => c is (>= '0' and <= '9') or (>= 'a' and <= 'f')), "文件摘要无效");
 internal static T Decode<T>(byte[] bytes, int max)
 {
  // The throwing UTF-8 decoder turns invalid bytes into DecoderFallbackException, which is
  // rewrapped below like any contract mismatch.
  try { return ContractJson.Deserialize<T>(new UTF8Encoding(false, true).GetString(bytes), max); }
  catch (Exception ex) when (ex is JsonException or InvalidDataException or DecoderFallbackException or NotSupportedException) { throw new AgentTransportException("控制面 JSON 不符合固定契约"); }
 }
 internal static void Receipt(ArtifactReceipt receipt, Guid artifact)
 {
  Check(receipt.ArtifactId == artifact, "对象回执标识不匹配"); Id(receipt.ReceiptId); Sha(receipt.Sha256Claimed);
  Check(receipt.Status is "REGISTERED" or "DIGEST_VERIFIED" or "QUARANTINED", "对象回执状态无效");
  if (receipt.Sha256Verified is not null) Sha(receipt.Sha256Verified);
  if (receipt.PinnedVersionId is not null) Text(receipt.PinnedVersionId, 512, "对象版本无效");
  // Only QUARANTINED may lack a pinned version; a blank value or the literal text "null" counts as
  // missing.
  if (receipt.Status is "REGISTERED" or "DIGEST_VERIFIED") Check(!string.IsNullOrWhiteSpace(receipt.PinnedVersionId) && receipt.PinnedVersionId != "null", "对象回执尚未锁定版本");
  // A null verified digest fails here, since it cannot equal the claimed one.
  if (receipt.Status == "DIGEST_VERIFIED") Check(receipt.Sha256Verified == receipt.Sha256Claimed, "对象回执缺少一致的已验证摘要");
 }
}
