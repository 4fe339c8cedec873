namespace Alnerio.Application.Printing.Documents;

public enum NewLinesKind
{
    /// <summary>
    /// Kitchen preview takes the print's own user; a previewer who rang nothing is printed as an
    /// empty kitchen board (the null factory checks nothing).
    /// </summary>
    Kitchen,

    /// <summary>
    /// Slip preview takes the ticket's server and demands one, as the real print does.
    /// </summary>
    Slip,

    /// <summary>A target that is neither a kitchen ticket nor a slip.</summary>
    Other,
}
