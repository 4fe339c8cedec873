namespace Alnerio.Application.Printing.Issuance;

/// <summary>
/// The static canDispatch() verdict given to a template before it renders:
/// a receipt-issuance trigger gets <see cref="Dispatching"/> (callNode with
/// dispatch: true runs the issuance rule and blocks until the job spooled);
/// every other trigger gets <see cref="None"/> (callNode returns false
/// without doing anything). Static by design — a per-download guard would
/// let the dispatched re-download refuse itself.
/// </summary>
public sealed class ReceiptDispatchCapability : IReceiptDispatchCapability
{
    /// <summary>
    /// These two shared instances cover the only verdicts, since the capability carries nothing
    /// beyond one flag.
    /// </summary>
    public static readonly ReceiptDispatchCapability Dispatching = new(canDispatch: true);
    public static readonly ReceiptDispatchCapability None = new(canDispatch: false);

    /// <summary>
    /// The flag is fixed at construction, so a verdict cannot change while a template renders.
    /// </summary>
    public ReceiptDispatchCapability(bool canDispatch)
    {
        CanDispatch = canDispatch;
    }

    public bool CanDispatch { get; }
}
