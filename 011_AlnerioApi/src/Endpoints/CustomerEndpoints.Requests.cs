/*
 * Immutable records carrying the input for updating a customer's details, collecting a payment and
 * adjusting a balance.
 */
namespace Alnerio.Api.Endpoints;

public record UpdateCustomerRequest(string? Name, string? Phone, string? Address, string? Notes, string? Tags);
/// <summary>
/// DrawerTerminalId defaults to null, so callers may leave it out.
/// </summary>
public record CollectPaymentRequest(long Amount, Guid PaymentMethodId, Guid BranchId, Guid? ShiftId, string? Notes, Guid? DrawerTerminalId = null);
public record AdjustBalanceRequest(long Amount, string? Notes, Guid BranchId);
