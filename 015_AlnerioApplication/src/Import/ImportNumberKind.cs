namespace Alnerio.Application.Import;

/// <summary>Every shape a decimal cell can take, as the parser reports it.</summary>
public enum ImportNumberKind
{
    /// <summary>
    /// Ambiguous is separate from Invalid and maps to IMPORT_NUMBER_AMBIGUOUS rather than to
    /// IMPORT_NUMBER_INVALID.
    /// </summary>
    Empty,
    Invalid,
    Ambiguous,
    Number,
}
