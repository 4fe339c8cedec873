namespace Alnerio.Application.Printing;

/// <summary>
/// Resolves which users are signed in at a given terminal right now, for the per-user
/// preferences of the print-routing contract. An extension seam like the ticket-number
/// allocator: the query depends only on this contract, and the supported distribution
/// provides the implementation — in this repository that is the Saas-only feature
/// package named in <c>Tools/slim-saas.manifest.json</c>. The end user has no till sign-in:
/// the whole deployment runs on the tenant administrator's account.
/// </summary>
public delegate Task<IReadOnlyCollection<Guid>> TillUsersLookup(
    Guid tenantId,
    Guid terminalId,
    CancellationToken ct);
