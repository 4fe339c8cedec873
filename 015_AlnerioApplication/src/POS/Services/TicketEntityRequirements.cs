/*
 * Blocks a POS ticket whose ticket type requires linked entities of certain types when no linked
 * entity of such a type is present. Each public overload builds an unexecuted query of linked
 * entity ids and passes it to one core check. The ids come either from the ticket's stored links
 * or from a caller-supplied list. The core reads the ticket type's mode and lets confirmed,
 * non-strict requests through. Otherwise it throws, listing the missing types.
 */
using System.Linq;
using Microsoft.EntityFrameworkCore;
using Alnerio.Application.Common.Exceptions;
using Alnerio.Application.Common.Interfaces;
using Alnerio.Domain.Entities.Aggregates;
using Alnerio.Domain.POS.Aggregates;
using Alnerio.Domain.POS.Entities;
using Alnerio.Domain.Settings.Entities;

namespace Alnerio.Application.POS.Services;

/// <summary>
/// Server-authoritative enforcement of the entity-linking confirmation.
/// </summary>
public static class TicketEntityRequirements
{
	/// <summary>Fetch-then-check overload (reads the ticket's stored entity links).</summary>
	public static Task EnsureAsync(
		ITenantDbContext db,
		Ticket ticket,
		CancellationToken ct)
		=> EnsureAsync(db, ticket, confirmed: null, ct);

	/// <summary>
	/// Fetch-then-check overload with an explicit confirmation flag.
	/// A confirmed request passes unless the ticket type's mode is Strict.
	/// </summary>
	public static Task EnsureAsync(
		ITenantDbContext db,
		Ticket ticket,
		bool? confirmed,
		CancellationToken ct)
	{
		Guid ticketId = ticket.Id;
		// The query is not run here; it is composed into the core's single lookup of missing
		// types.
		var ids = db.TicketEntityLinks
			.Where(l => l.TicketId == ticketId)
			.Select(l => l.EntityId);
		return EnsureCoreAsync(db, ticket, ids, confirmed, ct);
	}

	/// <summary>Payload-includes-entities overload with explicit confirmed flag.</summary>
	public static Task EnsureAsync(
		ITenantDbContext db,
		Ticket ticket,
		IReadOnlyCollection<Guid> linkedEntityIds,
		bool? confirmed,
		CancellationToken ct)
	{
		// Duplicate ids are dropped, and ids that match no entity instance fall out of the query,
		// so they cannot meet a requirement.
		var ids = linkedEntityIds.Distinct().ToList();
		var linkedEntityIdsQuery = db.EntityInstances
			.Where(i => ids.Contains(i.Id))
			.Select(i => i.Id);
		return EnsureCoreAsync(db, ticket, linkedEntityIdsQuery, confirmed, ct);
	}

	/// <summary>Payload-includes-entities overload.</summary>
	public static Task EnsureAsync(
		ITenantDbContext db,
		Ticket ticket,
		IReadOnlyCollection<Guid> linkedEntityIds,
		CancellationToken ct)
		=> EnsureAsync(db, ticket, linkedEntityIds, confirmed: null, ct);

	private static async Task EnsureCoreAsync(
		ITenantDbContext db,
		Ticket ticket,
		IQueryable<Guid> linkedEntityIds,
		bool? confirmed,
		CancellationToken ct)
	{
		var required = ticket.Details.RequiredEntityTypeIds;
		// With no required types, or a voided ticket, there is nothing to enforce.
		if (required.Count == 0 || ticket.State == "Voided")
			return;

		Guid typeId = ticket.TicketTypeId;
		var mode = await db.TicketTypes
			.AsNoTracking()
			.Where(t => t.Id == typeId)
			.Select(t => t.RequiredEntitiesMode)
			.FirstOrDefaultAsync(ct) ?? "Confirm";

		if (mode == "Off")
			return;

		bool strict = mode == "Strict";

		// Example: a Confirm mode with confirmed true returns without checking, while a Strict
		// mode still checks.
		if (confirmed == true && !strict)
		{
			return;
		}
		Guid tenantId = ticket.TenantId;
		var requiredIds = required.ToList();

		// A required type counts as missing only if it belongs to this tenant, is active and has
		// no instance among the linked ids.
		var missing = await db.EntityTypes
			.AsNoTracking()
			.Where(et => et.TenantId == tenantId &&
			             et.IsActive &&
			             requiredIds.Contains(et.Id) &&
			             !db.EntityInstances.Any(i =>
				             i.EntityTypeId == et.Id && linkedEntityIds.Contains(i.Id)))
			.Select(et => new { et.Id, et.NameAr, et.NameEn })
			.ToListAsync(ct);

		if (missing.Count == 0)
			return;

		// Example: required [A, B, C] with C and A missing yields A then C.
		var ordered = missing
			.OrderBy(t => requiredIds.IndexOf(t.Id))
			.ToList();

		// Strict lets the caller tell whether a confirmation could have cleared this failure.
		throw new TicketRequiresEntitiesException(
			ordered.Select(t => new TicketRequiresEntitiesException.MissingEntityType(
				t.Id, t.NameAr, t.NameEn)).ToList())
		{ Strict = strict };
	}
}
