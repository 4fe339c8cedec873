using Alnerio.Domain.Common;

namespace Alnerio.Domain.Entities.Aggregates;

/// <summary>
/// Tenant-scoped workflow definition for tickets; StatesJson and CustomFieldsJson are stored as raw
/// JSON text and not validated here.
/// </summary>
public class EntityType : AggregateRoot, Common.Interfaces.ITenantScoped
{
    public Guid TenantId { get; set; }

    public string NameAr { get; private set; } = string.Empty;
    public string NameEn { get; private set; } = string.Empty;

    public string DefaultState { get; private set; } = string.Empty;

    public string CustomFieldsJson { get; set; } = "[]";

    public string StatesJson { get; set; } = "[]";

    public bool IsActive { get; private set; } = true;

    public DateTime CreatedAt { get; set; }

    /// <summary>
    /// Stable seed identity, stamped (at most once) once this entity type
    /// is a SEED PREDECESSOR — consumed by its standard auto-approval rule.
    /// Never reused; <see cref="NameEn"/> is presentation only. Null = never
    /// stamped (admin/imported lineage).
    /// </summary>
    public string? BootstrapKey { get; private set; }

    private EntityType() { }

    /// <summary>
    /// Only the Arabic name and the default state are required; the English name may be empty.
    /// </summary>
    public static EntityType Create(
        Guid tenantId,
        string nameAr,
        string nameEn,
        string defaultState,
        string? bootstrapKey = null)
    {
        if (string.IsNullOrWhiteSpace(nameAr))
        {
            throw new DomainException(
                "ENTITY_TYPE_NAME_AR_EMPTY",
                "Arabic entity type name cannot be empty.");
        }

        if (string.IsNullOrWhiteSpace(defaultState))
        {
            throw new DomainException(
                "DEFAULT_STATE_EMPTY",
                "Default state cannot be empty.");
        }

        // Seeder-minted types carry their stable key; admin/import creation has none.
        BootstrapKeys.EnsureValidOrNull(bootstrapKey);

        return new EntityType
        {
            TenantId = tenantId,
            NameAr = nameAr,
            NameEn = nameEn,
            DefaultState = defaultState,
            IsActive = true,
            BootstrapKey = bootstrapKey,
            CreatedAt = DateTime.UtcNow
        };
    }

    /// <summary>
    /// Stamps the stable bootstrap key exactly once (rename-survival seam,
    /// mirroring <c>ServiceCenter.TryStampBootstrapKey</c>). Returns whether
    /// the key was newly stamped; re-running with the same key is a no-op,
    /// and an existing DIFFERENT key is never overwritten.
    /// </summary>
    public bool TryStampBootstrapKey(string bootstrapKey)
    {
        // A null key is rejected outright here, unlike Create, where null means "no key".
        ArgumentNullException.ThrowIfNull(bootstrapKey);
        BootstrapKeys.EnsureValidOrNull(bootstrapKey);

        // First stamp wins: a second call with any key, the same or different, returns false and
        // leaves the stored key unchanged.
        if (BootstrapKey is not null)
        {
            return false;
        }

        BootstrapKey = bootstrapKey;
        return true;
    }

    /// <summary>
    /// Unlike Create, this does not check defaultState or the bootstrap key, and it replaces both
    /// JSON blobs wholesale.
    /// </summary>
    public void Update(
        string nameAr,
        string nameEn,
        string defaultState,
        string statesJson,
        string customFieldsJson)
    {
        if (string.IsNullOrWhiteSpace(nameAr))
        {
            throw new DomainException(
                "ENTITY_TYPE_NAME_AR_EMPTY",
                "Arabic entity type name cannot be empty.");
        }

        NameAr = nameAr;
        NameEn = nameEn;
        DefaultState = defaultState;
        StatesJson = statesJson;
        CustomFieldsJson = customFieldsJson;
    }

    /// <summary>
    /// The `name` values declared in <see cref="StatesJson"/>, in declaration
    /// order. StatesJson is otherwise opaque to the domain; this lightweight
    /// peek exists solely for the <c>CreateTicket</c> state-validity gate
    /// (<see cref="AcceptsState"/>). Malformed JSON yields an empty list, so
    /// the state fallback closes (same-type or default) rather than throwing.
    /// </summary>
    public IReadOnlyList<string> DeclaredStateNames()
    {
        if (string.IsNullOrWhiteSpace(StatesJson))
        {
            return Array.Empty<string>();
        }

        try
        {
            using var document = System.Text.Json.JsonDocument.Parse(StatesJson);
            if (document.RootElement.ValueKind != System.Text.Json.JsonValueKind.Array)
            {
                return Array.Empty<string>();
            }

            var names = new List<string>();
            foreach (var state in document.RootElement.EnumerateArray())
            {
                // Non-object array entries (strings, numbers, nulls) are skipped rather than
                // failing the whole list.
                if (state.ValueKind != System.Text.Json.JsonValueKind.Object)
                {
                    continue;
                }

                // Property names match case-insensitively ("Name" and "NAME" also count); only the
                // first non-blank string "name" per object is taken.
                foreach (var property in state.EnumerateObject())
                {
                    if (string.Equals(property.Name, "name", StringComparison.OrdinalIgnoreCase)
                        && property.Value.ValueKind == System.Text.Json.JsonValueKind.String
                        && !string.IsNullOrWhiteSpace(property.Value.GetString()))
                    {
                        names.Add(property.Value.GetString()!);
                        break;
                    }
                }
            }

            return names;
        }
        catch (System.Text.Json.JsonException)
        {
            return Array.Empty<string>();
        }
    }

    /// <summary>
    /// Whether <paramref name="state"/> is a valid initial ticket state for
    /// this (job) type: the type's <c>DefaultState</c> root, or any state the
    /// type declares in its workflow. "Default" is defence-in-depth only — the
    /// UI never submits it.
    /// </summary>
    public bool AcceptsState(string state)
    {
        // Unlike the JSON name lookup, this comparison is case-sensitive, so "open" does not match
        // a DefaultState of "Open".
        if (string.Equals(state, DefaultState, StringComparison.Ordinal))
        {
            return true;
        }

        // The JSON is re-parsed on every call; nothing is cached, so edits to StatesJson take
        // effect immediately.
        var declared = DeclaredStateNames();

        // Permissive when the type declares no workflow at all.
        return declared.Count == 0 || declared.Contains(state, StringComparer.Ordinal);
    }

    public void Activate()
    {
        IsActive = true;
    }

    public void Deactivate()
    {
        IsActive = false;
    }
}
