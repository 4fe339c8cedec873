namespace Alnerio.Host;

/// <summary>The server rejected this host's token outright; it will never improve.</summary>
public sealed class HostRevokedException : Exception
{
    public HostRevokedException(string reason)
        : base($"The server refused this host's registration: {reason}")
    {
        Reason = reason;
    }

    /// <summary>
    /// The server's refusal code, such as TERMINAL_REVOKED.
    /// </summary>
    public string Reason { get; }
}
