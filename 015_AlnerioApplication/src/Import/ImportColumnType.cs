namespace Alnerio.Application.Import;

/// <summary>The kind of value a mapped column carries, which fixes how its cells parse.</summary>
public enum ImportColumnType
{
    /// <summary>
    /// Each value fixes how a cell is parsed. Money is kept apart from Number so that prices and
    /// costs can follow rules a plain quantity does not.
    /// </summary>
    Text,
    Number,
    Money,
    Date,
    Choice,

    /// <summary>
    /// A head that carries no value itself but promises a group of child columns by its name.
    /// A reference is recognised and passed over by the parser, so it never becomes a column a
    /// cell can land in; the child it contains is the typed column the file meant.
    /// </summary>
    Reference,
}
