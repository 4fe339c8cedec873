namespace Alnerio.Application.Import;

/// <summary>The shapes a date cell can take once read.</summary>
public enum ImportDateKind
{
    /// <summary>
    /// Empty is separate from Invalid so that an optional blank cell is not reported as an error.
    /// </summary>
    Empty,
    Invalid,
    Date,
}
