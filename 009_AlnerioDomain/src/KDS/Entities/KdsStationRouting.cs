/*
 * Links a KDS station to either a product category or a single product. Each factory fills exactly
 * one of CategoryId and ProductId and leaves the other null.
 */
namespace Alnerio.Domain.KDS.Entities;

using Alnerio.Domain.Common;
using Alnerio.Domain.Common.Interfaces;

// Leaf entity (AD-2 — no independent RowVersion).
public class KdsStationRouting : Entity, ITenantScoped
{
    public Guid TenantId { get; set; }
    public Guid StationId { get; private set; }
    public Guid? CategoryId { get; private set; }
    public Guid? ProductId { get; private set; }

    private KdsStationRouting() { }
    private KdsStationRouting(Guid id) : base(id) { }

    public static KdsStationRouting ForCategory(
        Guid tenantId,
        Guid stationId,
        Guid categoryId,
        Guid? id = null)
    {
        // With no id, the parameterless constructor runs and the Id is left to the base Entity.
        // Passing an id sets it up front.
        var r = id.HasValue ? new KdsStationRouting(id.Value) : new KdsStationRouting();
        r.TenantId = tenantId;
        r.StationId = stationId;
        r.CategoryId = categoryId;
        return r;
    }

    public static KdsStationRouting ForProduct(
        Guid tenantId,
        Guid stationId,
        Guid productId,
        Guid? id = null)
    {
        var r = id.HasValue ? new KdsStationRouting(id.Value) : new KdsStationRouting();
        r.TenantId = tenantId;
        r.StationId = stationId;
        r.ProductId = productId;
        return r;
    }
}
