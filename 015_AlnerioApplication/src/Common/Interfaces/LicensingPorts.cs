namespace Alnerio.Application.Common.Interfaces;

/// <summary>Whether the licence grants a feature.</summary>
public interface ILicenseEntitlements
{
    bool IsGranted(string featureKey);
}

/// <summary>The effective resource caps; null means no cap.</summary>
public interface IResourceCaps
{
    int? UserCap { get; }
    int? PrinterCap { get; }
    int? TerminalCap { get; }
}

/// <summary>Sales authorization: allowed while licensed or in trial, blocked once the trial is over.</summary>
public enum SalesAuthorizationDecision
{
    Allowed,
    InTrial,
    Blocked
}

/// <summary>The current sales-authorization state.</summary>
public interface ISalesAuthorization
{
    SalesAuthorizationView Current { get; }
}

/// <summary>Trial lifecycle hooks.</summary>
public interface ITrialLifecycle
{
    void OnOwnerSetupCompleted();
}

/// <summary>When the ticket a sale line goes on was created, for the block-start comparison.</summary>
public interface ISaleOriginationInspector
{
    Task<DateTime?> GetTicketCreatedAtUtcAsync(Guid ticketId, CancellationToken ct);
}
