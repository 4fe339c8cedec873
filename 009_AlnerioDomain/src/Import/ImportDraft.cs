using Alnerio.Domain.Common;
using Alnerio.Domain.Common.Interfaces;

namespace Alnerio.Domain.Import;

/// <summary>
/// One in-progress paste import — the pasted list, the mapping chosen, and what it was
/// resolved against. Saved so closing the tab costs nothing: reopening the import resumes
/// from here rather than from an empty box.
/// <para>Every write advances the revision.</para>
/// </summary>
public class ImportDraft : ITenantScoped
{
    /// <summary>The longest file name kept; a longer one is shortened, keeping its
    /// extension.</summary>
    public const int MaxFileNameLength = 255;

    public Guid Id { get; private set; }
    public Guid TenantId { get; set; }

    /// <summary>The file's parser (<c>excel</c> or <c>csv</c>)</summary>
    public string Kind { get; private set; } = string.Empty;
    public string FileName { get; private set; } = string.Empty;

    /// <summary><c>Draft</c> while open, <c>Committing</c> while a confirm has claimed it,
    /// <c>Committed</c> once a confirm has left no rows in it.
    /// </summary>
    public string Status { get; private set; } = "Draft";

    /// <summary>
    /// Advanced by every write, starting at 1 when the draft is opened.
    /// </summary>
    public int Revision { get; private set; }

    /// <summary>
    /// The user that opened the draft.
    /// </summary>
    public Guid CreatedByUserId { get; private set; }

    /// <summary>
    /// Where its rows will be committed, set when the draft is opened.
    /// </summary>
    public Guid BranchId { get; private set; }

    /// <summary>The store its rows will be committed to; set at open and changeable while the
    /// draft is open (<see cref="SetStore"/>).</summary>
    public Guid StoreId { get; private set; }

    /// <summary>The column mapping chosen — which column of the source holds each field.</summary>
    public string? OptionsJson { get; private set; }

    /// <summary>The last confirm's outcome, kept so the result the user last saw survives a
    /// reload of the draft.</summary>
    public string? OutcomeJson { get; private set; }

    public DateTime CreatedAt { get; private set; }
    public DateTime UpdatedAt { get; private set; }

    private ImportDraft() { }

    /// <summary>Keeps the start of the name and, if there is an extension, the extension — truncating from the end would cost the one part
    /// that says what it is.</summary>
    private static string Bounded(string fileName)
    {
        if (fileName.Length <= MaxFileNameLength)
            return fileName;
        // Path.GetExtension includes the dot, so "report.xlsx" gives ".xlsx".
        var extension = Path.GetExtension(fileName);
        // A "extension" that is most of the name was never one, and gets no special
        // treatment.
        if (extension.Length > 20)
            extension = string.Empty;
        // A 300-character name ending ".xlsx" keeps its first 250 characters plus ".xlsx", exactly
        // 255. With no extension, it is cut at 255.
        return fileName[..(MaxFileNameLength - extension.Length)] + extension;
    }

    public static ImportDraft Create(
        Guid tenantId, string kind, string fileName,
        Guid userId, Guid branchId, Guid storeId, DateTime now)
        => new()
        {
            Id = Guid.NewGuid(),
            TenantId = tenantId,
            Kind = kind,
            FileName = Bounded(fileName),
            Status = "Draft",
            Revision = 1,
            CreatedByUserId = userId,
            BranchId = branchId,
            StoreId = storeId,
            CreatedAt = now,
            UpdatedAt = now,
        };

    /// <summary>
    /// Refuses any change once the draft is no longer open.
    /// </summary>
    private void EnsureOpen()
    {
        // Both Committing and Committed count as not open.
        if (Status != "Draft")
            throw new DomainException("IMPORT_DRAFT_FINISHED", "This import has already been finished.");
    }

    public void Advance(DateTime now)
    {
        EnsureOpen();
        // Each write moves the revision on by one, so a draft that has had two writes after
        // opening is at revision 3.
        Revision++;
        UpdatedAt = now;
    }

    public void SetStore(Guid storeId)
    {
        EnsureOpen();
        // Changing the store does not advance the revision or UpdatedAt. The caller must call
        // Advance as well if that change should count as a write.
        StoreId = storeId;
    }

    public void Claim(DateTime now)
    {
        EnsureOpen();
        // Claiming also advances the revision, so an edit made against the revision before the
        // claim is stale.
        Status = "Committing";
        Revision++;
        UpdatedAt = now;
    }

    public void Finish(bool rowsRemain, string outcomeJson, DateTime now)
    {
        // Finishing needs a prior Claim. Finishing the same draft twice throws on the second call.
        if (Status != "Committing")
            throw new DomainException("IMPORT_DRAFT_NOT_CLAIMED", "This import is not being confirmed.");

        // If rows are left over, the draft reopens as Draft at the claimed revision so it can be
        // edited and confirmed again. Only a confirm that leaves no rows closes it.
        Status = rowsRemain ? "Draft" : "Committed";
        OutcomeJson = outcomeJson;
        UpdatedAt = now;
    }
}
