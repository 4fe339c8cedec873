/*
 * The four results of a close claim, one of them a conflict.
 */
namespace Alnerio.Application.POS.Services;

public enum CloseClaim
{
    Claimed,
    AlreadyClosed,
    Voided,
    Conflict,
}
