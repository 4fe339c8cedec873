namespace Alnerio.Host;

/// <summary>The server rejected this host's token outright; it will never improve.</summary>
public sealed class HostRevokedException : Exception
{
    /// <summary>
    /// Has no setter or constructor parameter here, so it always reads null.
    /// </summary>
    public string Reason { get; }
}
