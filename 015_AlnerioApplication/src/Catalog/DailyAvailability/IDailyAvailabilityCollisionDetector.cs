using Microsoft.EntityFrameworkCore;

namespace Alnerio.Application.Catalog.DailyAvailability;

/// <summary>Tells the daily-availability unique-key collisions from other save failures.</summary>
public interface IDailyAvailabilityCollisionDetector
{
    bool IsOpenDayCollision(DbUpdateException exception);
    bool IsAdjustmentKeyCollision(DbUpdateException exception);
}
