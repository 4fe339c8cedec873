using Microsoft.EntityFrameworkCore;

namespace Alnerio.Application.Catalog.Pricing;

/// <summary>Tells a pricing unique-key collision (a concurrent write of the same row) from other save failures.</summary>
public interface IPricingCollisionDetector
{
    bool IsPricingCollision(DbUpdateException exception);
}
