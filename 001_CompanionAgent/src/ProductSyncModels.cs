using System.Security.Cryptography;
using Companion.Core;

namespace Companion.Agent;

public sealed record ProductSyncItem(Guid ItemId, string PayloadHash, string PayloadJson) {
    public static ProductSyncItem Create(ProductObservationPayload value) {
        value.Validate();
        var payload = ContractJson.Serialize(value);
        // Hashes the exact stored JSON; ItemId reuses the observation's EventId.
        return new ProductSyncItem(value.Observation.EventId, ContractJson.Hash(payload), payload);
    }
    /// <summary>
    /// Replaces the record's generated ToString, which would print PayloadJson, so payloads stay
    /// out of logs.
    /// </summary>
    public override string ToString() => "已固定的产品观测（内容已隐藏）";
}
public sealed record ProductSyncBatch(string SchemaVersion, ProductSyncItem[] Items);
public sealed record ProductSyncReceipts(string SchemaVersion, SyncReceipt[] Receipts);
