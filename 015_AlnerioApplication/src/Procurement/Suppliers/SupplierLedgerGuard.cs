namespace Alnerio.Application.Procurement.Suppliers;

/// <summary>
/// The deployment's own alias for the shared posting guard. The Saas package contributes its own
/// supplier-account posting path and registers this delegate beside its handler; Ce resolves
/// neither, so its floor-relief posting is unguarded. The accepting payment path never carries
/// the guard — its decrease is always the full clearing of the balance it reads in the same
/// transaction.
/// </summary>
public delegate void SupplierLedgerGuard(long balanceBefore, long balanceAfter);
