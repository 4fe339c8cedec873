namespace Alnerio.Application.Import;

/// <summary>An allowed unit — the <see cref="Id"/> a named unit resolves to for the sheet's unit list and master forms.</summary>
public sealed record LookupUnit(Guid Id, string Name, string NameAr, string? Group, decimal Factor, bool IsBase);
