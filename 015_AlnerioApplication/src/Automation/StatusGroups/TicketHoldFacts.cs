
namespace Alnerio.Application.Automation.StatusGroups;

/// <summary>The money-holdback facts one ticket's sale-close evaluates against: the ticket's main group and the
/// close_on_status it carries. <see cref="CloseOnStatus"/> is null while the ticket is already locked (Closed/Voided)
/// or when no group gives it a hold status to close on.</summary>
public sealed record TicketHoldFacts(Guid? MainGroupId, TicketCloseOnStatusDto? CloseOnStatus);
