/*
 * Immutable record carrying the Alg, Kid and Typ values of a JWS header.
 */
namespace Companion.Core;
public sealed record JwsHeader(string Alg, string Kid, string Typ);
