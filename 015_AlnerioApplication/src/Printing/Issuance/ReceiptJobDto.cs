/*
 * Immutable data record describing one receipt print job: target printer, status text, delivery
 * flags, attempts and timestamps.
 */
using System;

namespace Alnerio.Application.Printing.Issuance;

/// <summary>
/// Positional record, so equality compares all fields by value.
/// </summary>
public record ReceiptJobDto(
    Guid Id,
    Guid PrinterId,
    string PrinterName,
    string Status,
    bool DeliveryUncertain,
    bool Superseded,
    int CopyNumber,
    bool OpensDrawer,
    bool KickSent,
    int AttemptCount,
    int? DispatchGeneration,
    string? ErrorMessage,
    DateTime CreatedAt,
    DateTime? CompletedAt,
    bool LateSuccess);
