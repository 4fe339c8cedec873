using Microsoft.Extensions.Logging;

namespace Alnerio.Licensing;

/// <summary>
/// Holds the current license state and exposes it to features via a stable interface. The state is
/// re-evaluated on demand through <see cref="Refresh"/>.
/// </summary>
public sealed class LicenseStateProvider
{
    private readonly Func<LicenseValidator> _validatorFactory;
    private readonly ILogger<LicenseStateProvider> _logger;
    private LicenseValidationResult _current;

    public LicenseStateProvider(Func<LicenseValidator> validatorFactory, ILogger<LicenseStateProvider> logger)
    {
        _validatorFactory = validatorFactory;
        _logger = logger;
        // Seed with a Missing state until the first refresh lands; consumers that need a
        // real answer on the very first call should call Refresh() at startup.
        _current = new LicenseValidationResult(LicenseState.Missing, null, null, null, "not yet evaluated");
    }

    public LicenseValidationResult Current => _current;

    /// <summary>Re-evaluate the license. Safe to call on demand (e.g., after install).</summary>
    public LicenseValidationResult Refresh()
    {
        try
        {
            var validator = _validatorFactory();
            var next = validator.Validate();
            // The state is replaced only after Validate returns, so a thrown validation leaves the
            // previous state in place.
            _current = next;
            _logger.LogInformation(
                "License state: {State}{Detail}",
                next.State,
                next.ReasonDetail is null ? "" : " — " + next.ReasonDetail);
            return next;
        }
        catch (Exception ex)
        {
            // Never throw from a refresh — keep the previous state and log.
            _logger.LogError(ex, "License refresh failed; keeping previous state {State}", _current.State);
            // On failure the returned value is the old state, so callers cannot tell a failed
            // refresh from an unchanged one except by the log.
            return _current;
        }
    }
}
