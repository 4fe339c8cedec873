using Alnerio.Domain.Common.Interfaces;

namespace Alnerio.Domain.Import;

/// <summary>
/// One confirmation of one revision of a draft, keyed by the client's id for the
/// attempt, with the outcome it produced — so a repost of the same confirm can be
/// told apart from a second, different one.
/// </summary>
public class ImportDraftCommit : ITenantScoped
{
    public Guid Id { get; private set; }
    public Guid TenantId { get; set; }

    /// <summary>The draft that was confirmed.</summary>
    public Guid DraftId { get; private set; }

    /// <summary>
    /// The draft's revision that this confirm ran against.
    /// </summary>
    public int Revision { get; private set; }
    /// <summary>
    /// The client's id for this attempt. The same id with the same revision marks a repost of this
    /// confirm, not a new one.
    /// </summary>
    public string RequestId { get; private set; } = string.Empty;

    /// <summary>
    /// Starts as an empty JSON object rather than null. Create always replaces it with the outcome
    /// passed in.
    /// </summary>
    public string OutcomeJson { get; private set; } = "{}";

    public DateTime CreatedAt { get; private set; }

    private ImportDraftCommit() { }

    public static ImportDraftCommit Create(
        Guid tenantId, Guid draftId, int revision, string requestId,
        string outcomeJson, DateTime now)
        => new()
        {
            Id = Guid.NewGuid(),
            TenantId = tenantId,
            DraftId = draftId,
            Revision = revision,
            RequestId = requestId,
            OutcomeJson = outcomeJson,
            CreatedAt = now,
        };
}
