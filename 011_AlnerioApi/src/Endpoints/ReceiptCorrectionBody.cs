namespace Alnerio.Api.Endpoints;

/// <summary>
/// Body de PrintJobsEndpoints.CorrectReceipt (P-080): corrección de un recibo emitido.
/// </summary>
public sealed record ReceiptCorrectionBody(
    bool? ConfirmUnpaidCorrection);                // confirma corregir un recibo NoPagado
