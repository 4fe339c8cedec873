namespace Alnerio.Updater.Configuration;

/// <summary>
/// The <c>Updater</c> section of <c>updater.appsettings.json</c> exactly as bound, before
/// <see cref="UpdaterConfig.Parse"/> checks it; every value may be absent.
/// </summary>
public sealed class UpdaterConfigRaw
{
    public string? DataRoot { get; set; }

    public string? InstallDir { get; set; }

    public string? ServiceName { get; set; }

    public string? HealthUrl { get; set; }

    public string? Flavor { get; set; }

    public string? Arch { get; set; }

    public string? ProductId { get; set; }

    /// <summary>Extra trusted release keys, base64 Ed25519 public keys.</summary>
    public string[]? TrustedKeys { get; set; }

    /// <summary>Recovery keys, base64 Ed25519 public keys; the built-in anchors when absent.</summary>
    public string[]? RecoveryKeys { get; set; }
}

/// <summary>The updater configuration is missing a value or holds one it cannot use.</summary>
public sealed class UpdaterConfigException : Exception
{
    public UpdaterConfigException(string message) : base(message)
    {
    }
}
