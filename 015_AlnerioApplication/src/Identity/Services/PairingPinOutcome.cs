/*
 * The three results of a pairing PIN attempt.
 */
namespace Alnerio.Application.Identity.Services;

public enum PairingPinOutcome
{
    Accepted,
    Rejected,
    Paused,
}
