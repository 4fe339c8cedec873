namespace Alnerio.Application.Identity.Trial;

/// <summary>
/// The trial-anchor rejection reasons on the wire, raw. The PWA renders its prose from
/// these, and the download route logs them.
/// </summary>
public static class TrialAnchorReasons
{
    /// <summary>
    /// Raw reason codes read by the PWA and written to the download route's log; the text is the
    /// contract, so renaming one breaks both readers.
    /// </summary>
    public const string TrialFileMissing = "TrialFileMissing";
    public const string TrialDatabaseCopyInvalid = "TrialDatabaseCopyInvalid";
    public const string TrialAnchorsDisagree = "TrialAnchorsDisagree";
    /// <summary>
    /// AnchorsMissing means neither anchor exists, while TrialFileMissing names only the file-side
    /// anchor.
    /// </summary>
    public const string TrialAnchorsMissing = "TrialAnchorsMissing";
    public const string TrialAnchorAfterFirstSale = "TrialAnchorAfterFirstSale";
}
