namespace Alnerio.RuleEngine.Abstractions;

/// <summary>
/// Transaction boundary for rule execution. The engine calls BeginAsync
/// before executing actions and disposes the scope afterward. Commit and
/// Rollback signals flow through the scope, decoupling the engine from
/// any specific persistence technology.
/// </summary>
public interface IRuleUnitOfWork
{
    /// <summary>
    /// Each call yields a scope the engine must dispose, whether it committed or rolled back.
    /// </summary>
    Task<IRuleUnitOfWorkScope> BeginAsync(CancellationToken ct);
}

public interface IRuleUnitOfWorkScope : IAsyncDisposable
{
    Task CommitAsync(CancellationToken ct);
    Task RollbackAsync(CancellationToken ct);
}
