namespace Alnerio.Domain.Terminal;

/// <summary>What a deferred payload carries to the next flush: a rule event.</summary>
public enum DeferredEventKind
{
    Event
}
