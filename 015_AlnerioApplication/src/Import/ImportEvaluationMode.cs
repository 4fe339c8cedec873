namespace Alnerio.Application.Import;

/// <summary>
/// The order runs from least to most store knowledge used, but the code never compares these
/// values, so the order carries no meaning.
/// </summary>
public enum ImportEvaluationMode
{
    /// <summary>The upload preview: the file alone, nothing read from the store.</summary>
    Persisting,

    /// <summary>A draft's preview: the file's choices merged over what the store decides.</summary>
    Review,

    /// <summary>
    /// The commit's re-read: checked only against what this same commit can change, because a
    /// preview either already proved a row or never vouched for it.
    /// </summary>
    Commit,
}
