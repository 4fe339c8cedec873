using Alnerio.Application.Common.Interfaces;

namespace Alnerio.Application.Import;

// Test-only hooks for the multi-step import commit.
//   FailAfterStep — name of the step after which a test wants the commit
//     to fail.
//   AfterStep — callback invoked with (step, commit DbContext, ct).
//   BeforeProbe — callback invoked before a probe runs.
// All three are AsyncLocal, so a value set in one async flow is not seen
// by other flows.
internal static class ImportCommitTestHook
{
    /// <summary>
    /// Null means no forced failure. A value set in a test flows into async calls started after it,
    /// but changes made inside those calls do not flow back.
    /// </summary>
    internal static readonly AsyncLocal<string?> FailAfterStep = new();

    /// <summary>
    /// Null means no callback runs.
    /// </summary>
    internal static readonly AsyncLocal<Func<string, ITenantDbContext,
            CancellationToken, Task>?> AfterStep = new();

    internal static readonly AsyncLocal<Func<Task>?> BeforeProbe = new();
}
