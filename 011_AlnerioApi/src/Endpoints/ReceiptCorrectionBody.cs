namespace Alnerio.Api.Endpoints;

/// <summary>
/// Body de PrintJobsEndpoints.CorrectReceipt: corrección de un recibo emitido.
/// </summary>
public sealed record ReceiptCorrectionBody(
    bool? ConfirmUnpaidCorrection);                // confirma corregir un recibo NoPagado
