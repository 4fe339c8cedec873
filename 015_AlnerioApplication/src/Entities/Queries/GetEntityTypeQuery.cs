using Alnerio.Application.Common.Exceptions;
using Alnerio.Application.Common.Interfaces;
using Alnerio.Application.Entities.DTOs;
using Alnerio.Domain.Entities.Aggregates;
using Alnerio.Mediation;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace Alnerio.Application.Entities.Queries;

/// <summary>
/// Finds an entity type by id and returns it with its states, fields, and derived transitions.
/// </summary>
public record GetEntityTypeQuery(Guid EntityTypeId) : IRequest<EntityTypeDto>;

public class GetEntityTypeQueryHandler : IRequestHandler<GetEntityTypeQuery, EntityTypeDto>
{
    private readonly ICurrentTenantService _tenant;
    private readonly ITenantDbContext _db;
    private readonly ILogger<GetEntityTypeQueryHandler> _logger;

    public GetEntityTypeQueryHandler(ICurrentTenantService tenant, ITenantDbContext db, ILogger<GetEntityTypeQueryHandler> logger)
    {
        _tenant = tenant;
        _db = db;
        _logger = logger;
    }

    public async Task<EntityTypeDto> Handle(GetEntityTypeQuery request, CancellationToken ct)
    {
        _logger.LogInformation("Getting entity type {EntityTypeId}", request.EntityTypeId);
        var type = await _db.EntityTypes.AsNoTracking().FirstOrDefaultAsync(e => e.Id == request.EntityTypeId && e.TenantId == _tenant.TenantId, ct);
        if (type is null) throw new NotFoundException(nameof(EntityType), request.EntityTypeId);
        return EntityTypeMapping.ToDto(type);
    }
}

/// <summary>
/// Projection from the <see cref="EntityType"/> aggregate to its read DTO. Transitions are derived
/// from the type's distinct state names as a full directed cross-product.
/// </summary>
internal static class EntityTypeMapping
{
    private static readonly JsonSerializerOptions JsonOptions = new() { PropertyNameCaseInsensitive = true };

    public static EntityTypeDto ToDto(EntityType et)
    {
        var states = new List<EntityStateDto>();
        // An empty or "[]" blob skips deserialization and yields an empty list.
        if (!string.IsNullOrWhiteSpace(et.StatesJson) && et.StatesJson != "[]")
        {
            // Property names match case-insensitively, so stored blobs with either casing map onto
            // the DTO.
            try { states = JsonSerializer.Deserialize<List<EntityStateDto>>(et.StatesJson, JsonOptions) ?? new(); }
            catch { /* malformed blob - surface empty states rather than fail the read */ }
        }

        var fields = new List<CustomFieldDto>();
        if (!string.IsNullOrWhiteSpace(et.CustomFieldsJson) && et.CustomFieldsJson != "[]")
        {
            try { fields = JsonSerializer.Deserialize<List<CustomFieldDto>>(et.CustomFieldsJson, JsonOptions) ?? new(); }
            catch { /* malformed blob - surface empty fields rather than fail the read */ }
        }

        return new EntityTypeDto(
            et.Id,
            et.NameAr,
            et.NameEn,
            et.DefaultState,
            et.IsActive,
            fields,
            states,
            Transitions(et),
            0,
            et.BootstrapKey);
    }

    // The complete directed graph over the declared states: every ordered pair of distinct
    // states (A, B) is a transition with a deterministic id. A configured default state that is
    // not among the declared states leads the set.
    private static List<StateTransitionDto> Transitions(EntityType et)
    {
        // Duplicate state names collapse under ordinal comparison, so no self-pair or repeated
        // pair comes from a name listed twice.
        var stateNames = et.DeclaredStateNames()
            .Distinct(StringComparer.Ordinal)
            .ToList();
        // With no declared states, no transitions are produced, even when a default state is set.
        if (stateNames.Count == 0) return new();

        // A default missing from the declared states is put first, so it gains transitions to and
        // from every declared state.
        if (!string.IsNullOrWhiteSpace(et.DefaultState)
            && !stateNames.Contains(et.DefaultState, StringComparer.Ordinal))
            stateNames.Insert(0, et.DefaultState);

        var result = new List<StateTransitionDto>();
        // n distinct states give n × (n − 1) transitions; for example, 3 states give 6.
        foreach (var from in stateNames)
            foreach (var to in stateNames)
                if (!string.Equals(from, to, StringComparison.Ordinal))
                    result.Add(new StateTransitionDto(DeterministicId(et.Id, from, to), from, to));
        return result;
    }

    private static Guid DeterministicId(Guid typeId, string from, string to)
    {
        // A stable content-derived id, not a security use.
        var hash = SHA256.HashData(Encoding.UTF8.GetBytes($"{typeId:N}|{from}|{to}"));
        // Only the first 16 of the 32 hash bytes are used, as many as a Guid holds.
        return new Guid(hash.AsSpan(0, 16));
    }
}
