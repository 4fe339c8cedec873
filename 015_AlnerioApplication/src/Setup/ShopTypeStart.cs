namespace Alnerio.Application.Setup;

/// <summary>What the setup wizard's start records for a shop type: the business type, the chosen
/// serving modes, an optional table count and the acting user.</summary>
public sealed record ShopTypeStart(
    string BusinessType,
    IReadOnlyList<string> ServingModes,
    int? TableCount,
    Guid? ActorUserId);
