#nullable enable
namespace Alnerio.Application.POS.DTOs;

/// <summary>
/// Represents a link between an external entity (like a Material Request) and a Ticket.
/// </summary>
/// <param name="Id">The unique ID of the TicketEntity link.</param>
/// <param name="EntityId">The ID of the linked entity (e.g. MatId).</param>
/// <param name="EntityTypeName">The name of the entity type (e.g. "Material Request" or "Work Order").</param>
/// <param name="EntityName">The name of the entity (e.g. "MAT-0001" or "WO-0001").</param>
/// <param name="EntityTypeId">The unique ID of the entity type (e.g. Work Order Type ID or Work Order Prototype ID).</param>
public record EntityLinkDto(
    Guid Id, 
    Guid EntityId, 
    string EntityTypeName, 
    string EntityName,
    Guid? EntityTypeId = null);

/// <summary>
/// Represents a dynamic tag (Container Code, Container Type) linked to a Ticket.
/// </summary>
/// <param name="Name">The name of the tag (e.g. "ContainerCode" or "ContainerType").</param>
/// <param name="Value">The actual user-entered value (e.g. "BX-MOT" or "Box").</param>
public record TicketTagDto(string Name, string Value);
