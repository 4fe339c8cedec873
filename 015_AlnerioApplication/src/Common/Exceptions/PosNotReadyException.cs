namespace Alnerio.Application.Common.Exceptions;

/// <summary>
/// Thrown by OpenShiftHandler when a past version left gated setup keys unfinished. The
/// middleware maps this to 409 with errorCode "POS_NOT_READY" and the unresolved keys as details.
/// </summary>
public sealed class PosNotReadyException : Exception
{
    /// <summary>
    /// The list is stored as given and becomes the details of the 409.
    /// </summary>
    public PosNotReadyException(IReadOnlyList<string> unmetKeys)
        : base("The POS is not ready yet. Finish the required setup steps before selling.")
        => UnmetKeys = unmetKeys;

    public IReadOnlyList<string> UnmetKeys { get; }
}
