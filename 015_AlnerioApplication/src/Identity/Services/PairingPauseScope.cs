/*
 * Whether a pairing pause covers one client or the whole tenant.
 */
namespace Alnerio.Application.Identity.Services;

public enum PairingPauseScope
{
    Client,
    Tenant,
}
