/*
 * Runs a one-time canary check before the first database command that a tenant context sends
 * through this interceptor instance. Each async executing hook awaits the same check and then
 * returns the unchanged result, so the command itself is never altered or suppressed.
 */
using System.Data.Common;
using Alnerio.Infrastructure.Persistence;
using Microsoft.EntityFrameworkCore.Diagnostics;

namespace Alnerio.Infrastructure.Persistence;

public sealed class CanaryValidationInterceptor : DbCommandInterceptor
{
    private const string CanaryTableName = "_tenant_metadata";
    /// <summary>
    /// Set only after a successful check, so a failing check leaves it false and the next command
    /// tries again.
    /// </summary>
    private bool _validated;

    public override async ValueTask<InterceptionResult<DbDataReader>> ReaderExecutingAsync(
        DbCommand command, CommandEventData eventData, InterceptionResult<DbDataReader> result,
        CancellationToken cancellationToken = default)
    {
        await ValidateIfNeededAsync(command, eventData, cancellationToken);
        return result;
    }

    public override async ValueTask<InterceptionResult<int>> NonQueryExecutingAsync(
        DbCommand command, CommandEventData eventData, InterceptionResult<int> result,
        CancellationToken cancellationToken = default)
    {
        await ValidateIfNeededAsync(command, eventData, cancellationToken);
        return result;
    }

    public override async ValueTask<InterceptionResult<object>> ScalarExecutingAsync(
        DbCommand command, CommandEventData eventData, InterceptionResult<object> result,
        CancellationToken cancellationToken = default)
    {
        await ValidateIfNeededAsync(command, eventData, cancellationToken);
        return result;
    }

    private async Task ValidateIfNeededAsync(
        DbCommand command, CommandEventData eventData, CancellationToken cancellationToken)
    {
        if (_validated) return;

        // Commands naming the canary table, in any letter case, pass through unchecked, so a
        // validation query against that table would not re-enter this check.
        if (command.CommandText.Contains(CanaryTableName, StringComparison.OrdinalIgnoreCase))
            return;

        if (eventData.Context is TenantDbContext ctx)
        {
            await ctx.ValidateCanaryAsync(cancellationToken);
            _validated = true;
        }
    }
}
