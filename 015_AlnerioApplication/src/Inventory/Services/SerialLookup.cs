using Alnerio.Domain.Inventory.Entities;

namespace Alnerio.Application.Inventory.Services;

/// <summary>
/// How serial number strings are matched when they are looked up: one
/// definition, so trim and case handling cannot drift between lookups.
/// </summary>
public static class SerialLookup
{
    /// <summary>
    /// The lookup key for a serial number as typed: trimmed and upper-cased.
    /// </summary>
    public static string Key(string typed) => typed.Trim().ToUpperInvariant();

    /// <summary>
    /// Restricts a serial query to one number, ignoring trim and case
    /// differences, expressed so the comparison runs on the server.
    /// </summary>
    public static IQueryable<SerialNumberRecord> Matching(
        IQueryable<SerialNumberRecord> query,
        string typed)
    {
        // The key is trimmed and upper-cased on the client. The stored side is trimmed and
        // upper-cased in SQL, so both sides are normalised the same way.
        var key = Key(typed);
        // Because the column is wrapped in functions, the database may be unable to use an index
        // on it for this comparison.
        return query.Where(s => s.SerialNumber.Trim().ToUpper() == key);
    }
}
