/*
 * Wraps a user's Guid in its own record, compared by value, so a bare Guid can't stand in for it.
 */
namespace Alnerio.Domain.Common.SharedKernel;

public record UserId(Guid Value)
{
    /// <summary>
    /// Each call draws a fresh random Guid.
    /// </summary>
    public static UserId New() => new(Guid.NewGuid());
}
