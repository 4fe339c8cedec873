namespace Alnerio.Updater.Core.State;

/// <summary>Thrown when an update pipeline attempts a transition the state machine forbids.</summary>
public sealed class InvalidUpdateTransitionException : Exception
{
    /// <summary>
    /// Both states are kept so callers can inspect the failed edge without parsing the message.
    /// </summary>
    public InvalidUpdateTransitionException(UpdateState from, UpdateState to)
        : base($"illegal update-state transition: {from} -> {to}")
    {
        From = from;
        To = to;
    }

    /// <summary>State the pipeline was in when the illegal transition was attempted.</summary>
    public UpdateState From { get; }

    /// <summary>State the pipeline attempted to move to.</summary>
    public UpdateState To { get; }
}
