namespace Alnerio.Domain.Settings;

/// <summary>
/// Hard server-side bounds for shop behaviour settings.
/// </summary>
public static class ShopBehaviourLimits
{
    /// <summary>
    /// Hard cap on the change-due dialog's auto-dismiss countdown:
    /// one minute.
    /// </summary>
    public const int MaxChangeDueAutoDismissSeconds = 60;

    /// <summary>
    /// How many print jobs dispatch silently before the operator is asked
    /// to confirm the job set.
    /// </summary>
    public const int DefaultConfirmPrintJobsAbove = 4;

    /// <summary>
    /// Upper bound for the print confirmation threshold.
    /// </summary>
    public const int MaxConfirmPrintJobsAbove = 50;
}
