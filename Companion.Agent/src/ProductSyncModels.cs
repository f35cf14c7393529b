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

/// <summary>A product object sent inline: its fixed request and its compressed bytes in base64.</summary>
public sealed record ProductInlineObject<TRequest>(TRequest Request, string Compressed);

/// <summary>Asks for a grant to PUT a product object; each attempt number gets its own grant.</summary>
public sealed record ProductObjectGrantRequest<TRequest>(TRequest Request, int Attempt);

/// <summary>Tells the cloud which stored version holds a product object, for it to verify.</summary>
public sealed record ProductObjectConfirmation(Guid OperationId, string Sha256, string VersionId);
