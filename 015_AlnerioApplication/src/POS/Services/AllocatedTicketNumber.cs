/*
 * Immutable result pairing an allocated ticket number with its display form.
 */
namespace Alnerio.Application.POS.Services;

public sealed record AllocatedTicketNumber(int Number, string DisplayNumber, Guid NumeratorId, string PeriodKey);
