/*
 * Records one print attempt as a tenant-scoped entity that is built only through Create, which
 * fixes its identity, routing and payload fields behind private setters. The delivery-tracking
 * fields (status, attempt and send times, counts, error text) keep public setters, so a job is
 * advanced by code outside the entity after it is created. CreatedAt is stamped in UTC at
 * creation, while the other timestamps stay null until something sets them.
 */
using Alnerio.Domain.Common;
using Alnerio.Domain.Common.Interfaces;
using Alnerio.Domain.Printing.Issuance;

namespace Alnerio.Domain.Printing.Entities;

/// <summary>
/// One attempt to print something: which printer first, which template to
/// print, and the JSON data the device terminal substitutes into the template.
/// </summary>
public class PrintJob : Entity, ITenantScoped
{
    /// <summary>Upper bound on a recorded error message, in characters.</summary>
    public const int MaxErrorMessageLength = 2000;

    public Guid TenantId { get; set; }
    public Guid BranchId { get; private set; }
    public Guid PrinterId { get; private set; }
    public Guid? TemplateId { get; private set; }
    public Guid? TicketId { get; private set; }
    /// <summary>
    /// Has no initializer, so a job built through a private constructor holds null here until
    /// Create assigns it.
    /// </summary>
    public string TerminalId { get; private set; }

    /// <summary>The terminal that created this job.</summary>
    public Guid? OriginTerminalId { get; private set; }
    /// <summary>The avoided-printing target of a direct kitchen job, otherwise null.</summary>
    public Guid? MovedFromPrinterId { get; private set; }

    public Guid? DocumentId { get; private set; }
    public Guid? IssuanceId { get; private set; }
    public int? DispatchGeneration { get; private set; }
    public bool OpensDrawer { get; private set; }
    public DateTime? DrawerKickSentAt { get; set; }
    public DateTime? AttemptedAt { get; set; }
    public DateTime? InFlightSince { get; set; }
    public bool DeliveryUncertain { get; set; }
    public DateTime? SupersededAt { get; set; }
    public Guid? AttemptToken { get; set; }
    public int AttemptCount { get; set; }
    public DateTime? LateSuccessAt { get; set; }
    public int CopyNumber { get; private set; } = 1;
    /// <summary>
    /// Empty only until Create runs; Create stores whatever status string it is given.
    /// </summary>
    public string Status { get; set; } = string.Empty;
    public string? ErrorMessage { get; set; }
    public int RetryCount { get; set; }
    public int Priority { get; private set; }

    /// <summary>
    /// The rendered print data as JSON; set when the job is created.
    /// </summary>
    public string DataJson { get; private set; } = "{}";

    public DateTime CreatedAt { get; private set; }
    public DateTime? SentAt { get; set; }
    public DateTime? CompletedAt { get; set; }
    public Guid CreatedByUserId { get; private set; }

    // Navigation properties
    public Printer Printer { get; private set; } = null!;
    /// <summary>
    /// Nullable like TemplateId, since a job may name no template.
    /// </summary>
    public PrintTemplate? Template { get; private set; }

    /// <summary>
    /// The id-less constructor leaves identity to the Entity base; the Guid overload keeps an id
    /// that is already known.
    /// </summary>
    private PrintJob() { }
    private PrintJob(Guid id) : base(id) { }

    /// <summary>
    /// Copies each argument onto the job as given, without checks, and stamps CreatedAt with the
    /// current UTC time. The optional parameters default to a first copy (copyNumber 1), no drawer
    /// kick, and no document, issuance or origin-terminal link.
    /// </summary>
    public static PrintJob Create(Guid tenantId, Guid branchId, Guid printerId, Guid? templateId,
        Guid? ticketId, string terminalId, string status, string dataJson,
        int priority, Guid createdByUserId, Guid? id = null,
        Guid? originTerminalId = null, Guid? documentId = null,
        int copyNumber = 1, Guid? movedFromPrinterId = null,
        Guid? issuanceId = null, int? dispatchGeneration = null, bool opensDrawer = false)
    {
        var job = id.HasValue ? new PrintJob(id.Value) : new PrintJob();
        job.IssuanceId = issuanceId;
        job.DispatchGeneration = dispatchGeneration;
        job.OpensDrawer = opensDrawer;
        job.OriginTerminalId = originTerminalId;
        job.MovedFromPrinterId = movedFromPrinterId;
        job.DocumentId = documentId;
        job.CopyNumber = copyNumber;
        job.TenantId = tenantId;
        job.BranchId = branchId;
        job.PrinterId = printerId;
        job.TemplateId = templateId;
        job.TicketId = ticketId;
        job.TerminalId = terminalId;
        job.Status = status;
        job.DataJson = dataJson;
        job.Priority = priority;
        job.CreatedByUserId = createdByUserId;
        job.CreatedAt = DateTime.UtcNow;
        return job;
    }
}
