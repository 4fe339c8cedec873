namespace Alnerio.Domain.Common.SharedKernel;

/// <summary>
/// Strongly-typed Branch identifier to prevent primitive obsession
/// </summary>
public record BranchId(Guid Value)
{
    /// <summary>
    /// Creates a fresh random id; for an existing branch, wrap its stored Guid instead.
    /// </summary>
    public static BranchId New() => new(Guid.NewGuid());
}
