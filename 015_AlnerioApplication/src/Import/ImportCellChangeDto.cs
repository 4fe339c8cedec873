namespace Alnerio.Application.Import;

/// <summary>One changed cell between the previously-saved product and this row, computed against the product before
/// the row was applied. <paramref name="ColumnId"/> is stable; <paramref name="Old"/> and <paramref name="New"/>
/// are pre-formatted, localized strings ready to display.
/// <paramref name="OldEn"/>, when set on the new-value cell of a (possibly sparse) nutrition item that is
/// replaced or added, is the prior English name — which an import cannot read, supplying only Arabic.
/// It is the prior *EN* deliberately — not the prior identity made together: the new-value cell already
/// carries the prior identity's Arabic name as its rename source, so only a missing English name needs
/// restoring. <see langword="null"/> everywhere there is nothing to restore.</summary>
public sealed record ImportCellChangeDto(
    string ColumnId,
    string? Old,
    string? New,
    string? OldEn = null);
