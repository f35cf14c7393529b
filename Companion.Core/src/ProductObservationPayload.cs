/*
 * Checks and holds a resource observation that an identity event ties to one character, and
 * optionally the pending or conflicting observation it was resolved from. Create fills in the
 * schema version, runs Validate and only then returns the record. Validate checks, in order: the
 * version and generation range, each event on its own, that both events share the same scope, the
 * identity evidence and its sequence window, and the resolution. Each check reports its own code
 * through ContractJson.Require.
 */
namespace Companion.Core
{
    public sealed record ProductObservationPayload(
        string SchemaVersion,
        string Generation,
        DomainEvent Observation,
        DomainEvent Identity,
        ProductOwnershipResolution? Resolution = null)
    {
        public const string Version = "a2.product-observation/1";
        public static ProductObservationPayload Create(string generation, DomainEvent observation, DomainEvent identity, ProductOwnershipResolution? resolution = null)
        {
            var value = new ProductObservationPayload(Version, generation, observation, identity, resolution);
            value.Validate();
            return value;
        }
        public void Validate()
        {
            ContractJson.Require(SchemaVersion == Version, "PRODUCT_OBSERVATION_VERSION");
            var generation = ContractJson.U64(Generation);
            // Generation is parsed as an unsigned 64-bit value and must lie between 1 and
            // long.MaxValue, so "0" and anything above 9223372036854775807 are rejected.
            ContractJson.Require(generation > 0 && generation <= long.MaxValue, "PRODUCT_GENERATION_RANGE");
            ArgumentNullException.ThrowIfNull(Observation); ArgumentNullException.ThrowIfNull(Identity); Observation.Validate(); Identity.Validate();
            ContractJson.Require(!Observation.Synthetic && !Identity.Synthetic, "PRODUCT_SYNTHETIC_REJECTED");
            ContractJson.Require(Observation.EventType == EventType.ResourceObserved && Observation.Resource().ResourceKind != ResourceKind.UNKNOWN, "PRODUCT_RESOURCE_REQUIRED");
            ContractJson.Require(Identity.EventType is EventType.IdentityObserved or EventType.IdentityBindingConfirmed, "PRODUCT_IDENTITY_REQUIRED");
            ContractJson.Require(Observation.EventId != Identity.EventId, "PRODUCT_EVENT_ID_CONFLICT");
            ContractJson.Require(Observation.Ownership.State == OwnershipState.CONFIRMED && Identity.Ownership.State == OwnershipState.CONFIRMED && Observation.Ownership.CharacterId == Identity.Ownership.CharacterId, "PRODUCT_CHARACTER_SCOPE");
            // The observation's connection epoch must be present, non-empty and equal to the
            // identity's, so a null epoch fails even when the identity's epoch is also null.
            ContractJson.Require(Observation.CaptureId == Identity.CaptureId && Observation.GameSessionId == Identity.GameSessionId && Observation.ConnectionEpochId is { } epoch && epoch != Guid.Empty && epoch == Identity.ConnectionEpochId && Observation.ProfileId == Identity.ProfileId && Observation.ProfileVersion == Identity.ProfileVersion, "PRODUCT_OBSERVATION_SCOPE");
            // The identity event's payload is parsed from its raw JSON text as IdentityEvidence,
            // and its character must match the confirmed owner of the observation.
            var identity = ContractJson.Deserialize<IdentityEvidence>(Identity.Payload.GetRawText(), 262 * 1024);
            ContractJson.Require(identity.CharacterId != Guid.Empty && identity.CharacterId == Observation.Ownership.CharacterId, "PRODUCT_IDENTITY_CHARACTER");
            ContractJson.Require(identity.Region is "TW" or "KR" && identity.IsCurrentPlayer && identity.SessionEvidenceConfirmed, "PRODUCT_IDENTITY_NOT_CONFIRMED");
            IdentityText(identity.Server, "PRODUCT_IDENTITY_SERVER"); ContractJson.Require(identity.Server != "UNKNOWN", "PRODUCT_IDENTITY_SERVER");
            IdentityText(identity.DisplayName, "PRODUCT_IDENTITY_NAME");
            if (identity.StableGameId is not null) IdentityText(identity.StableGameId, "PRODUCT_IDENTITY_STABLE_ID");
            if (identity.ActorId is not null) IdentityText(identity.ActorId, "PRODUCT_IDENTITY_ACTOR_ID");
            var from = ContractJson.U64(identity.ValidFromSequence);
            // A missing ValidThroughSequence leaves the window open. For example, with from 10 and
            // no end, sequences 12 and 15 pass, but 9 fails.
            var through = identity.ValidThroughSequence is null ? ulong.MaxValue : ContractJson.U64(identity.ValidThroughSequence);
            var observationSequence = ContractJson.U64(Observation.SourceSequence); var identitySequence = ContractJson.U64(Identity.SourceSequence);
            ContractJson.Require(through >= from && observationSequence >= from && observationSequence <= through && identitySequence >= from && identitySequence <= through, "PRODUCT_IDENTITY_SEQUENCE_RANGE");
            if (Resolution is null)
            {
                // Without a resolution, the observation must not carry the PENDING_RESOLVED flag,
                // which only resolved observations may have.
                ContractJson.Require(!Observation.QualityFlags.Contains("PENDING_RESOLVED", StringComparer.Ordinal), "PRODUCT_RESOLUTION_REQUIRED");
                return;
            }
            ArgumentNullException.ThrowIfNull(Resolution.Original); var original = Resolution.Original; original.Validate();
            // The original must be an unresolved resource observation with PENDING or CONFLICT
            // ownership, and it must differ from both events.
            ContractJson.Require(original.EventType == EventType.ResourceObserved && !original.Synthetic && original.Ownership.State is OwnershipState.PENDING or OwnershipState.CONFLICT && original.EventId != Identity.EventId && original.EventId != Observation.EventId && !original.QualityFlags.Contains("PENDING_RESOLVED", StringComparer.Ordinal), "PRODUCT_RESOLUTION_ORIGINAL");
            // SequenceEqual checks order. Original flags ["A","B"] require the observation to have
            // exactly ["A","B","PENDING_RESOLVED"], so ["PENDING_RESOLVED","A","B"] fails.
            var expectedFlags = original.QualityFlags.Append("PENDING_RESOLVED").Distinct(StringComparer.Ordinal).SequenceEqual(Observation.QualityFlags, StringComparer.Ordinal);
            ContractJson.Require(Observation.EventId == TaskEngine.StableId(original.EventId, "ownership:" + Identity.EventId.ToString()) && expectedFlags, "PRODUCT_RESOLUTION_DERIVED");
            // The original is compared to the observation after copying over only the id,
            // ownership, flags and payload, and their resources must also serialize the same. A
            // payload change therefore cannot change the resource.
            ContractJson.Require(ContractJson.Serialize(original with { EventId = Observation.EventId, Ownership = Observation.Ownership, QualityFlags = Observation.QualityFlags, Payload = Observation.Payload }) == ContractJson.Serialize(Observation) && ContractJson.Serialize(original.Resource()) == ContractJson.Serialize(Observation.Resource()), "PRODUCT_RESOLUTION_SOURCE");
        }
        /// <summary>
        /// Identity strings use the 2048 limit of ContractJson.Text, and a control character
        /// anywhere fails with the same code.
        /// </summary>
        private static void IdentityText(string value, string code) { ContractJson.Text(value, code, 2048); ContractJson.Require(!value.Any(char.IsControl), code); }
    }
}
