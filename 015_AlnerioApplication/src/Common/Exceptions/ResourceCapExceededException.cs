namespace Alnerio.Application.Common.Exceptions;

/// <summary>
/// Raised when an activation, import or seed would put an installation over a limit the signed
/// license declares. Deliberately not a <see cref="Domain.Common.DomainException"/>: Domain is the
/// innermost layer and cannot see License. Each pipeline maps this to its own error shape and
/// leaves the previous license in place.
///
/// The message is device-centric — numbers and the limit, never a price or a tier.
/// </summary>
public class ResourceCapExceededException(
    string errorCode, string resource, int cap, int active, string message) : Exception(message)
{
    /// <summary>E.g. <c>TERMINAL_CAP_EXCEEDED</c>.</summary>
    public string ErrorCode { get; } = errorCode;
    public string Resource { get; } = resource;
    public int Cap { get; } = cap;
    public int Active { get; } = active;

    /// <summary>
    /// True when freeing one seat of <see cref="Resource"/> would be enough — the
    /// operator is one decommission away.
    /// </summary>
    public bool OneWouldBeEnough => Active - 1 < Cap;
}
