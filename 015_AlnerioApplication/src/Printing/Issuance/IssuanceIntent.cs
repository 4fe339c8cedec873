namespace Alnerio.Application.Printing.Issuance;

/// <summary>
/// Why an issuance exists. Correction, Copy, ReturnSlip and RefundSlip land with their
/// slices later in the programme; the automatic flow and the on-demand reprint are the two
/// intents this build issues.
/// </summary>
public enum IssuanceIntent
{
    /// <summary>
    /// The numbers are fixed ahead of time, so the later intents keep their values once they are
    /// issued. Today only Automatic and OnDemand are produced.
    /// </summary>
    Automatic = 0,
    OnDemand = 1,
    Correction = 2,
    Copy = 3,
    ReturnSlip = 4,
    RefundSlip = 5,
}
