/*
 * String names for a shift's two states, open and closed.
 */
namespace Alnerio.Domain.Shifts;

public static class WellKnownShiftStates
{
    public const string Open = "Open";
    public const string Closed = "Closed";
}
