/*
 * Checks that ContractJson parses only canonical unsigned decimal text up to ulong.MaxValue, and
 * that Ownership round-trips through JSON with snake_case names and the enum written as its name.
 */
using Companion.Core;

namespace Companion.Tests;

public sealed class ContractJsonTests
{
    [Fact]
    public void DecimalTextMustBeCanonicalAndJsonStaysWithinItsBound()
    {
        Assert.Equal(18_446_744_073_709_551_615UL, ContractJson.U64("18446744073709551615"));
        foreach (var bad in new[] { "007", "-1", "+1", " 1", "", "18446744073709551616", "1e3" })
            Assert.Throws<InvalidDataException>(() => ContractJson.U64(bad));

        var json = ContractJson.Serialize(new Ownership(OwnershipState.CONFIRMED, Guid.Empty));
        Assert.Equal("{\"state\":\"CONFIRMED\",\"character_id\":\"00000000-0000-0000-0000-000000000000\"}", json);
        Assert.Equal(OwnershipState.CONFIRMED, ContractJson.Deserialize<Ownership>(json, json.Length).State);
        // The second argument bounds the text length: the exact length passes and one less is
        // refused; a numeric enum value fails inside the serializer itself.
        Assert.Throws<InvalidDataException>(() => ContractJson.Deserialize<Ownership>(json, json.Length - 1));
        Assert.Throws<InvalidDataException>(() => ContractJson.Deserialize<Ownership>("null"));
        Assert.Throws<System.Text.Json.JsonException>(() => ContractJson.Deserialize<Ownership>("{\"state\":1}"));
    }
}
