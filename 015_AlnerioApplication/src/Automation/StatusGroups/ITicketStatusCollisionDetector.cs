using Microsoft.EntityFrameworkCore;

namespace Alnerio.Application.Automation.StatusGroups;

/// <summary>Tells the ticket-status unique-key collisions from other save failures.</summary>
public interface ITicketStatusCollisionDetector
{
    bool IsDuplicateValue(DbUpdateException exception);
    bool IsDuplicateGroupCode(DbUpdateException exception);
    bool IsDuplicateStatusCatalogRow(DbUpdateException exception);
}
