/*
 * Builds SQL IN-list fragments for check constraints: the column is double-quoted, strings are
 * single-quoted and integers are emitted bare, e.g. "Status" IN ('A', 'B').
 */
namespace Alnerio.Infrastructure.Persistence;

public static class CheckConstraintSql
{
    public static string In(string column, IEnumerable<string> values)
    {
        var quoted = string.Join(", ", values.Select(v => $"'{v}'"));
        return $"\"{column}\" IN ({quoted})";
    }

    public static string In(string column, IEnumerable<int> values)
    {
        return $"\"{column}\" IN ({string.Join(", ", values)})";
    }
}
