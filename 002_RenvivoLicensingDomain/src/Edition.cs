/*
 * Names the editions a licence can carry, lowest tier first as EditionCatalog orders them, and the
 * verdict the entitlement gate gives. Community is what an install without a licence shows: it is
 * deliberately absent from EditionCatalog, so Get throws for it and Rank gives -1.
 */
using System.Text.Json.Serialization;

namespace Renvivo.Licensing.Domain;

/// <summary>The editions, in EditionCatalog's display order, then the unlicensed Community.</summary>
[JsonConverter(typeof(JsonStringEnumConverter<Edition>))]
public enum Edition
{
    Lite,
    Basic,
    Silver,
    Gold,
    /// <summary>No licence: shown for a trial or unregistered install, never sold.</summary>
    Community,
}

/// <summary>What EntitlementGate decides about this build under this licence.</summary>
public enum EntitlementVerdict
{
    Allowed,
    BuildTooNew,
}
