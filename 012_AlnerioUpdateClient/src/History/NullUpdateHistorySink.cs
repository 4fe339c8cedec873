namespace Alnerio.Update.Client.History;

/// <summary>
/// No-op sink for callers/tests that do not need a persisted history: the outcome
/// recorder's existing contract (return the outcome, do not throw) holds when the sink
/// is NullUpdateHistorySink.Instance.
/// </summary>
public sealed class NullUpdateHistorySink : IUpdateHistorySink
{
    /// <summary>
    /// Stateless, so one shared instance serves all callers.
    /// </summary>
    public static readonly NullUpdateHistorySink Instance = new();

    /// <summary>
    /// Discards every event and never throws.
    /// </summary>
    public void Append(UpdateHistoryEvent evt)
    {
    }
}
