namespace Alnerio.Application.Import;

/// <summary>
/// A reference the plan holds to a record: an existing one by its id, or one a row of this
/// import creates, by that row's id. Two references to the same record share one
/// <see cref="Key"/>, whichever side names it.
/// </summary>
public sealed record ImportRef(Guid? ExistingId, Guid? RowId)
{
    /// <summary>"id:" plus the existing record's id, or "row:" plus the creating row's id.</summary>
    public string Key => ExistingId is { } id ? $"id:{id:N}" : $"row:{RowId:N}";

    /// <summary>An existing record.</summary>
    public static ImportRef To(Guid existingId) => new(existingId, null);

    /// <summary>The record the given row creates.</summary>
    public static ImportRef NewFrom(Guid rowId) => new(null, rowId);
}
