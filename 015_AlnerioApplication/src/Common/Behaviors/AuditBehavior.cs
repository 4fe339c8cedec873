using System.Text.Json;
using System.Text.Json.Nodes;
using Alnerio.Application.Common.Audit;
using Alnerio.Application.Common.Interfaces;
using Alnerio.Application.Identity.Queries;
using Alnerio.Mediation;
using Microsoft.Extensions.DependencyInjection;

namespace Alnerio.Application.Common.Behaviors;

/// <summary>
/// Pipeline behavior that writes an audit trail entry for every
/// <see cref="IAuditableCommand"/> handler execution. Queries are skipped.
/// </summary>
/// <remarks>
/// The audit payload is the command itself, serialized with
/// <see cref="AuditSerialization.Options"/>, with refused rows dropped, handler facts merged,
/// redacted properties masked, the subject field named under <c>"$subject"</c>, pre-change
/// values under <c>"before"</c> and snapshotted reference names under <c>"$names"</c>.
/// Sensitive-named values are masked last.
/// </remarks>
/// <typeparam name="TRequest">The type of request being handled.</typeparam>
/// <typeparam name="TResponse">The type of response from the handler.</typeparam>
public sealed class AuditBehavior<TRequest, TResponse> : IPipelineBehavior<TRequest, TResponse>
{
    private readonly IAuditLogger _auditLogger;
    private readonly ICurrentTenantService _tenantService;
    private readonly AuditOutcome _outcome;

    /// <summary>
    /// Used to resolve the tenant context lazily for name snapshots on deletes; resolution
    /// fails open and leaves the payload with bare ids.
    /// </summary>
    private readonly IServiceProvider _services;

    public AuditBehavior(
        IAuditLogger auditLogger,
        ICurrentTenantService tenantService,
        AuditOutcome outcome,
        IServiceProvider services)
    {
        _auditLogger = auditLogger;
        _tenantService = tenantService;
        _outcome = outcome;
        _services = services;
    }

    /// <inheritdoc />
    public async Task<TResponse> Handle(TRequest request, RequestHandlerDelegate<TResponse> next,
        CancellationToken cancellationToken)
    {
        if (request is not IAuditableCommand)
            return await next(cancellationToken);

        // Open the outcome frame, snapshot referenced names while a deleted subject is
        // still live, run the handler and record the entry once.
        var frame = _outcome.Begin();
        try
        {
            var action = typeof(TRequest).Name;
            // Names are snapshotted only before deletes, since after the handler runs the deleted
            // subject can no longer be resolved. Till actions are excluded.
            if (AuditSerialization.IsDelete(action) && !AuditSerialization.IsTillAction(request.GetType()))
                await SnapshotNamesAsync(request, action, frame, cancellationToken);

            var response = await next(cancellationToken);

            // A handler that wrote no rows marks the frame, so the outcome can choose to skip the
            // entry.
            if (response is IAuditRowsOutcome { WrittenRows: 0 })
                frame.IsNothingWritten = true;

            // A skipped outcome leaves no entry.
            if (frame.Skips)
                return response;

            var payload = BuildPayload(request, response, action, frame);

            // With no acting tenant, the request may name the tenant its entry belongs to.
            Guid auditTenantId;
            // The override applies only when there is no acting tenant and it carries a value. A
            // signed-in tenant always owns its entries.
            if (_tenantService.TenantId == Guid.Empty
                && request is IAuditTenantOverride tenantOverride
                && tenantOverride.AuditTenantId is { } overrideTenantId)
                auditTenantId = overrideTenantId;
            else
                auditTenantId = _tenantService.TenantId;

            var entry = new AuditEntry(
                TenantId: auditTenantId,
                UserId: _tenantService.UserId,
                Action: action,
                Payload: payload,
                Timestamp: DateTime.UtcNow);

            await _auditLogger.LogAsync(entry, cancellationToken);
            return response;
        }
        finally
        {
            // The frame is always ended, even when the handler throws, so the next command never
            // inherits its facts or names.
            _outcome.End(frame);
        }
    }

    /// <summary>
    /// Resolve kind and both localized names for the ids the command references while the
    /// subject is still live, and keep them on the outcome frame.
    /// </summary>
    private async Task SnapshotNamesAsync(TRequest request, string action,
        AuditOutcomeFrame frame, CancellationToken ct)
    {
        ITenantDbContext? ctx;
        try
        {
            // A failing resolution is treated like an absent one and leaves the payload with bare
            // ids rather than failing the command.
            ctx = _services.GetService<ITenantDbContext>();
        }
        catch (InvalidOperationException)
        {
            // No usable tenant context — keep the bare-id payload.
            return;
        }

        if (ctx is null)
            return;

        var body = JsonSerializer.Serialize(request, request.GetType(), AuditSerialization.Options);
        var candidates = AuditPayloadReferences.Collect(action, body);
        if (candidates.Count == 0)
            return;

        var resolved = await new AuditReferenceResolver(ctx).ResolveAsync(candidates, ct);
        foreach (var candidate in candidates)
        {
            if (!resolved.TryGetValue(AuditReferenceResolver.Key(candidate.Kind, candidate.Id), out var dto))
                continue;
            // A result with both names empty adds nothing, so the id stays bare.
            if (dto.NameAr.Length == 0 && dto.NameEn.Length == 0)
                continue;
            // The first candidate for an id keeps its snapshot.
            if (!frame.Names.ContainsKey(candidate.Id))
                frame.Names[candidate.Id] = new AuditNameSnapshot(dto.Kind, dto.NameAr, dto.NameEn);
        }
    }

    private static string BuildPayload(TRequest request, TResponse response, string action,
        AuditOutcomeFrame frame)
    {
        var json = JsonSerializer.Serialize(request, request.GetType(), AuditSerialization.Options);
        // A request that serializes to a non-object, such as null, is stored as is, with no
        // masking or added fields.
        if (JsonNode.Parse(json) is not JsonObject obj)
            return json;

        // Drop the rows the handler refused and record how many were refused.
        if (response is IAuditRowsOutcome rowsOutcome
            && obj["rows"] is JsonArray rows)
        {
            // Row numbers are 1-based; zero or negative numbers are ignored. A row refused twice
            // counts once, so refusedRowCount is the count of distinct refused rows.
            var refused = rowsOutcome.RefusedRowNumbers.Where(r => r > 0).ToHashSet();
            if (refused.Count > 0)
            {
                var kept = new JsonArray();
                // Row i in the array is row number i + 1, so refusing row 1 drops the first
                // element.
                for (var i = 0; i < rows.Count; i++)
                    if (!refused.Contains(i + 1))
                        kept.Add(rows[i]?.DeepClone());
                obj["rows"] = kept;
                obj["refusedRowCount"] = refused.Count;
            }
        }

        // Facts asserted inside the handler merge over the request body.
        foreach (var (name, value) in frame.Facts)
            obj[name] = AuditSerialization.ToNode(value);

        // Properties the request type marks as redacted are masked when present.
        foreach (var (property, mask) in AuditSerialization.RedactedProperties.GetOrAdd(
                     request.GetType(), AuditSerialization.FindRedactedProperties))
        {
            // Masking runs after facts are merged, so a fact under a redacted name is masked as
            // well.
            if (obj.ContainsKey(property))
                obj[property] = mask;
        }

        // A command that did not ship an id still names the entity it created as its subject.
        var subjectField = frame.SubjectField;
        // A created id is added only when no subject is set, there is no id in the body, the
        // property is not already present and it maps to a known reference kind.
        if (subjectField is null && !obj.ContainsKey("id")
            && AuditSerialization.CreatedId(response) is { } created
            && created.Item1 is { } createdProp
            && !obj.ContainsKey(createdProp)
            && AuditPayloadReferences.KindForProperty(createdProp, action) is not null)
        {
            // The "D" format gives the hyphenated, unbraced form that $names also uses for its
            // keys.
            obj[createdProp] = created.Item2.ToString("D");
            subjectField = createdProp;
        }

        if (subjectField is not null)
            obj["$subject"] = subjectField;

        // Pre-change values captured during the command.
        if (frame.BeforeValues.Count > 0)
        {
            var before = new JsonObject();
            foreach (var (name, value) in frame.BeforeValues)
                before[name] = AuditSerialization.ToNode(value);
            obj["before"] = before;
        }

        // Snapshot the names, when captured.
        if (frame.Names.Count > 0)
        {
            var names = new JsonObject();
            foreach (var (id, snapshot) in frame.Names)
            {
                // Keys use the same "D" text, so each id in the body can be matched to its names
                // entry.
                names[id.ToString("D")] = new JsonObject
                {
                    ["kind"] = snapshot.Kind,
                    ["nameAr"] = snapshot.NameAr,
                    ["nameEn"] = snapshot.NameEn,
                };
            }
            obj["$names"] = names;
        }

        // Redaction by name is the last word on the stored payload.
        AuditSensitivity.RedactByName(obj);

        return obj.ToJsonString(AuditSerialization.Options);
    }
}
