namespace Alnerio.Api.Endpoints;

/// <summary>
/// Body de PrintJobsEndpoints.Recover: recovery human-in-the-loop de una emisión
/// atascada.
/// </summary>
public sealed record ReceiptRecoveryBody(
    int ExpectedGeneration,                        // obligatorio
    string IdempotencyKey,                         // obligatorio
    bool? ConfirmMayHavePrinted = null,            // obligatorio si la política lo pide
    Guid? PrinterId = null);                       // impresora alternativa
