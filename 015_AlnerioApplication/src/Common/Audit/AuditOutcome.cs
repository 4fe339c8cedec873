namespace Alnerio.Application.Common.Audit;

/// <summary>
/// What the handler pipeline recorded about one request, bound for the
/// journal.
/// </summary>
/// <remarks>
/// <para>
/// A duplicate delivery must leave <b>no trace at all</b>, even where the
/// handler recorded the original effect before the dedupe guard replayed
/// the response. <see cref="IsReplay"/> is what the guard sets to skip
/// that recording.
/// </para>
/// </remarks>
public sealed class AuditOutcomeFrame
{
    /// <summary>The response was served from the idempotency receipt.</summary>
    public bool IsReplay { get; internal set; }

    /// <summary>
    /// The request succeeded against state that already held the requested
    /// condition, and wrote nothing.
    /// </summary>
    public bool IsNothingWritten { get; internal set; }

    /// <summary>The field that names the acted-upon entity, for a creation.</summary>
    public string? SubjectField { get; internal set; }

    /// <summary>
    /// Everything a handler declared, keyed by field name.
    /// </summary>
    public Dictionary<string, object?> Facts { get; } = new(StringComparer.Ordinal);

    public Dictionary<string, object?> BeforeValues { get; } = new(StringComparer.Ordinal);

    public Dictionary<Guid, AuditNameSnapshot> Names { get; } = new();

    /// <summary>
    /// A replay or a no-op both mean the frame is not journaled.
    /// </summary>
    public bool Skips => IsReplay || IsNothingWritten;
}

/// <summary>
/// A name as it read at the moment the action happened.
/// </summary>
public sealed record AuditNameSnapshot(string Kind, string NameAr, string NameEn);

/// <summary>
/// The write end of the journal context, safe to hand to handlers.
/// </summary>
public sealed class AuditOutcome : IAuditOutcome
{
    /// <summary>
    /// A stack so nested requests each record into their own frame; writes always go to the
    /// innermost.
    /// </summary>
    private readonly Stack<AuditOutcomeFrame> _frames = new();

    public AuditOutcomeFrame Begin()
    {
        var frame = new AuditOutcomeFrame();
        _frames.Push(frame);
        return frame;
    }

    public void End(AuditOutcomeFrame frame)
    {
        // Pops only when the given frame is on top; ending out of order or twice leaves the stack
        // unchanged.
        if (_frames.Count > 0 && ReferenceEquals(_frames.Peek(), frame))
            _frames.Pop();
    }

    private AuditOutcomeFrame? Current => _frames.Count > 0 ? _frames.Peek() : null;

    /// <summary>
    /// All writers are no-ops when no frame is open.
    /// </summary>
    public void Replayed()
    {
        var c = Current;
        if (c is not null) c.IsReplay = true;
    }

    public void NothingWritten()
    {
        var c = Current;
        if (c is not null) c.IsNothingWritten = true;
    }

    public void Set(string field, object? value)
    {
        var c = Current;
        if (c is not null) c.Facts[field] = value;
    }

    public void Subject(string field)
    {
        var c = Current;
        if (c is not null) c.SubjectField = field;
    }

    public void Before(string field, object? value)
    {
        var c = Current;
        if (c is not null) c.BeforeValues[field] = value;
    }

    public void Name(Guid id, string kind, string nameAr, string? nameEn = null)
    {
        var c = Current;
        // Empty ids are ignored; a missing English name falls back to the Arabic one, and null
        // names become empty strings.
        if (c is not null && id != Guid.Empty)
            c.Names[id] = new AuditNameSnapshot(kind, nameAr ?? string.Empty, nameEn ?? nameAr ?? string.Empty);
    }
}
