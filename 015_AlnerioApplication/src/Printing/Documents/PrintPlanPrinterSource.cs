namespace Alnerio.Application.Printing.Documents;

/// <summary>How the printer behind a visit was chosen.</summary>
public enum PrintPlanPrinterSource
{
    /// <summary>The workstation's terminal chain (device, then the ticket's own duty).</summary>
    TerminalChain,

    /// <summary>The visit's own department assignment (a ticket reprint's ticket duty).</summary>
    Department,

    /// <summary>
    /// Labelled for Department but the chain answered: the planner falls back only when the
    /// department is unassigned or its printer is unusable, so the label is the empty half,
    /// not absence.
    /// </summary>
    DepartmentFellToChain,

    /// <summary>
    /// Labelled for Department with the printer pinned by Id on the definition. Never produced
    /// here — explicit targeting moves to the effect's recipients — but named so the
    /// reason a label cannot type is complete.
    /// </summary>
    Explicit,
}
