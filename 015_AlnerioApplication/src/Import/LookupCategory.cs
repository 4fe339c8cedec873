namespace Alnerio.Application.Import;

/// <summary>A selectable category — id + readable name.</summary>
public sealed record LookupCategory(Guid Id, string NameAr, string? NameEn);
