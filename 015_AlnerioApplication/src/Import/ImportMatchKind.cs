/*
 * Whether a lookup found no match, exactly one, or several.
 */
namespace Alnerio.Application.Import;

public enum ImportMatchKind
{
    None,
    Single,
    Ambiguous,
}
