namespace Alnerio.Application.Procurement.DTOs;

/// <summary>A single row in a supplier return's audit ledger.</summary>
public sealed record SupplierReturnLedgerRowDto(
	System.Guid Id,
	long Sequence,
	string Type,
	decimal Amount,
	string PaymentSource,
	System.DateTime CreatedAt,
	string Notes);
