namespace Alnerio.Application.Common.Audit;

/// <summary>What a handler tells the audit entry of the current request.</summary>
public interface IAuditOutcome
{
    void Replayed();
    void NothingWritten();
    void Set(string field, object? value);
    void Subject(string field);
    void Before(string field, object? value);
    void Name(Guid id, string kind, string nameAr, string? nameEn = null);
}

/// <summary>A response that reports which rows were written and which were refused.</summary>
public interface IAuditRowsOutcome
{
    int WrittenRows { get; }
    IEnumerable<int> RefusedRowNumbers { get; }
}
