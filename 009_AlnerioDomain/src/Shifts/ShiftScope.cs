/*
 * Whether a shift covers a whole branch or a single terminal.
 */
namespace Alnerio.Domain.Shifts;

public enum ShiftScope
{
    Branch = 0,
    Terminal = 1,
}
