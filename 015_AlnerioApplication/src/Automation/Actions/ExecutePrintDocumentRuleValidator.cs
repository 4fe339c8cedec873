using System.Text.Json;

using Alnerio.Application.Common.Interfaces;
using Alnerio.Domain.Common;
using Alnerio.Domain.Printing.Entities;

using Microsoft.EntityFrameworkCore;

namespace Alnerio.Application.Automation.Actions;

/// <summary>
/// Refuses a rule that can never print, at the moment the rule is saved.
///
/// <para>
/// <b>Why this is here and not in the action's Validate.</b> The action has no
/// say over a rule's <i>event</i> value object — its EventType is a bare
/// string, and IsValid sees the action's own configuration and nothing more.
/// But a document that prints the sent lines resolves them from the event's
/// payload, and only the <c>OrdersSent</c> payload has any: a document that
/// prints the sent lines under, say, "When a ticket state changes" would save
/// cleanly and then <i>never once find anything to print</i>. A rule that
/// cannot work is not configurable.
/// </para>
/// <para>
/// <b>Why an application service and not a Result, and why the rule's own
/// invariant does not carry it.</b> The rule binds its actions as
/// (type, configuration) pairs and deliberately knows nothing about what any
/// action is; teaching it about this one would couple every rule to printing.
/// The guard lives where the rule's own save does — in the procedures that
/// write it — and a Result cannot come back out of a procedure anyway: a
/// refused save has to roll the transaction back, and a Result does not travel
/// the way a DomainException does.
/// </para>
/// </summary>
public static class ExecutePrintDocumentRuleValidator
{
    /// <summary>
    /// Throws a DomainException on the first action that cannot work, so the procedure saving the
    /// rule rolls back. Actions of other types pass through unexamined, and an empty list passes.
    /// </summary>
    public static async Task EnsureValidAsync(
        ITenantDbContext db, Guid tenantId, string eventType,
        IEnumerable<(string Handler, string Configuration, string Mode)> actions,
        CancellationToken ct)
    {
        foreach (var (handler, configuration, mode) in actions)
        {
            // Only print actions are checked. The handler name must match exactly, case included.
            if (handler != "ExecutePrintDocument") continue;

            var id = ReadDocumentId(configuration);
            // The document is looked up only within the saving tenant, so an id from another
            // tenant counts as not found.
            var documentMode = id is null ? null
                : await db.PrintDocuments.AsNoTracking()
                    .Where(d => d.TenantId == tenantId && d.Id == id)
                    .Select(d => d.Mode)
                    .FirstOrDefaultAsync(ct);
            // An unreadable or absent documentId and an unknown document give the same error.
            if (documentMode is null)
                throw new DomainException(
                    "PRINT_DOCUMENT_NOT_FOUND",
                    "The rule names a print document that does not exist.");

            // Only "NewLines" documents depend on the event payload. Any other mode needs only to
            // exist.
            if (documentMode == "NewLines")
            {
                if (eventType != "OrdersSent")
                    throw new DomainException(
                        "PRINT_DOCUMENT_LINESET_UNSUPPORTED",
                        "A document that prints the sent lines runs only when orders are sent.")
                    { Details = new { eventType } };

                // The sent lines must print inside the send itself, so only Transactional is
                // accepted here.
                if (mode != "Transactional")
                    throw new DomainException(
                        "PRINT_DOCUMENT_MODE_TRANSACTIONAL",
                        "A document that prints the sent lines must run "
                            + "with the send (Transactional).");
            }
        }
    }

    /// <summary>
    /// Returns null for anything but a JSON object whose "documentId" is a string holding a Guid.
    /// Null, a number or a malformed Guid all give null.
    /// </summary>
    private static Guid? ReadDocumentId(string json)
    {
        try
        {
            using var document = JsonDocument.Parse(json);
            return document.RootElement.ValueKind == JsonValueKind.Object
                && document.RootElement.TryGetProperty("documentId", out var id)
                && id.ValueKind == JsonValueKind.String
                && Guid.TryParse(id.GetString(), out var parsed)
                    ? parsed : null;
        }
        catch (JsonException)
        {
            // Malformed JSON is treated as a missing id rather than a parse error, so the caller
            // reports it as PRINT_DOCUMENT_NOT_FOUND.
            return null;
        }
    }
}
