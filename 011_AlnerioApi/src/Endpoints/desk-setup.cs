/*
 * Immutable request records carrying desk setup inputs: ticket numbering format, ticket type
 * order, per-department printer, unsent-item prompt and pricing choices, and workflow bundle
 * application.
 */
using Alnerio.Domain.Settings.Enums;

namespace Alnerio.Api.Endpoints;

public record UpdateTicketNumeratorRequest(string? Name, string? Prefix, int PadWidth, NumeratorResetPolicy ResetPolicy);

public record ReorderTicketTypesRequest(IReadOnlyList<Guid> OrderedIds);

/// <summary>
/// AlsoKitchenSlip is optional and defaults to null when omitted.
/// </summary>
public record SetDepartmentPrinterRequest(Guid? PrinterId, bool? AlsoKitchenSlip = null);
public record SetDepartmentUnsentQuestionRequest(bool? ConfirmUnsentBeforePay);
public record SetDepartmentPricingRequest(Guid? PriceListId, Guid? MenuId);

public record ApplyWorkflowBundleRequest(int? TableCount);
