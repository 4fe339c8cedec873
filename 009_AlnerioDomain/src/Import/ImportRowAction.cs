namespace Alnerio.Domain.Import;

/// <summary>
/// The operator's decision for ONE matched row. Not the same as ImportRowStatus:
/// status is what the PARSER found, action is what the OPERATOR asked for.
/// </summary>
public static class ImportRowAction
{
    /// <summary>The default for a row a parser could match to no existing entity.</summary>
    public const string Create = "create";

    /// <summary>The default for a row a parser matched to an existing entity.</summary>
    public const string Update = "update";

    /// <summary>Excluded from the commit.</summary>
    public const string Skip = "skip";
}
