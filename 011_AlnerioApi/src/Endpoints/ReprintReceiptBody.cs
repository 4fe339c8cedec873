namespace Alnerio.Api.Endpoints;

/// <summary>
/// Body de la reimpresión gobernada de una emisión.
/// </summary>
public sealed record ReprintReceiptBody(
    Guid? IssuanceId,                          // obligatorio (la emisión que se reimprime)
    string Scope,                              // obligatorio
    string? Content,                           // opcional
    bool? ConfirmManyJobs);                    // opcional
