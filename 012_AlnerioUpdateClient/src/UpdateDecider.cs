using Alnerio.Update.Contracts;

namespace Alnerio.Update.Client;

/// <summary>
/// The client-side policy gate of <c>ADR-050</c> §2–3 / <c>ADR-053</c> verification pipeline.
/// Given the installation's current state, an <i>already signature- and revocation-checked</i>
/// manifest, and the installation's commercial entitlements, it returns the final
/// <see cref="UpdateDecision"/>. This class never decides trust — that is
/// <see cref="UpdateVerifier"/>'s job; it decides what a <i>valid</i> manifest means for this machine.
/// </summary>
public static class UpdateDecider
{
    public static UpdateDecision Decide(
        InstallState current,
        UpdateManifest manifest,
        IUpdateEntitlements entitlements)
    {
        ArgumentNullException.ThrowIfNull(current);
        ArgumentNullException.ThrowIfNull(manifest);
        ArgumentNullException.ThrowIfNull(entitlements);

        // Already applied, or older than what this build has accepted: nothing to do, and the
        // caller must not persist anything — a stale release cannot regress the floor.
        if (manifest.ReleaseSequence <= current.HighestAcceptedSequence)
        {
            return UpdateDecision.Skip;
        }

        // ADR-064 §2 dual floor: a manifest at or below the overall floor, or one lacking a signed
        // expires_at, is never presented as downloadable even when its envelope verifies.
        if (RefusalCode(current, manifest) is not null)
        {
            return UpdateDecision.Skip;
        }

        // The forward distance is bounded: a far-forward release means a skipped intermediate
        // version, whose installer may have certificate requirements and Setup-Info flags worth
        // inspecting (ADR-050 §9.2).
        if (!Alnerio.Update.Contracts.ReleaseSequencePolicy.IsWithinForwardJump(
                manifest.ReleaseSequence, current.HighestAcceptedSequence))
        {
            return UpdateDecision.Skip;
        }

        // The free lane is tested before entitlements, so security and patch releases apply even
        // when feature updates are not allowed.
        if (IsFreeLane(current.CurrentVersion, manifest))
        {
            return UpdateDecision.Apply;
        }

        // Only a alnerio.minor change on another kind reaches here; without entitlement the user is
        // told but nothing is applied.
        return entitlements.AllowsFeatureUpdates()
            ? UpdateDecision.Apply
            : UpdateDecision.NotifyOnly;
    }

    /// <summary>
    /// The refusal code an installation surfaces when a manifest is not downloadable
    /// (<c>ADR-064</c> §2), or <c>null</c> when it is. Pure — emits nothing.
    /// </summary>
    public static string? RefusalCode(InstallState current, UpdateManifest manifest)
    {
        ArgumentNullException.ThrowIfNull(current);
        ArgumentNullException.ThrowIfNull(manifest);

        // Must agree with the first check in Decide: a release not newer than the accepted
        // sequence is Skip there and unrefused here.
        if (manifest.ReleaseSequence <= current.HighestAcceptedSequence)
        {
            return null; // not refused — simply not newer; Decide reports Skip.
        }

        // Passing no explicit floor leaves the floor choice to ReleaseSequencePolicy; only a
        // sequence above HighestAcceptedSequence reaches this call.
        if (ReleaseSequencePolicy.IsAtOrBelowFloor(manifest.ReleaseSequence,
                current.HighestAcceptedSequence,
                default(long?)))
        {
            return "MANIFEST_OLDER_THAN_BUILD";
        }

        // Checked after the floor test, so a manifest failing both reports the floor code first.
        if (manifest.ExpiresAt is null)
        {
            return "MANIFEST_NO_EXPIRY";
        }

        return null;
    }

    /// <summary>
    /// Security, Patch and any same-alnerio.minor release are the free lane: they apply regardless of
    /// subscription state. Only a release that changes alnerio.minor on the standard channel is gated.
    /// </summary>
    private static bool IsFreeLane(string currentVersion, UpdateManifest manifest)
    {
        // Kind matching is ordinal and case-sensitive: "Security" is not the free lane.
        if (string.Equals(manifest.Kind, "security", StringComparison.Ordinal))
        {
            return true;
        }

        if (string.Equals(manifest.Kind, "patch", StringComparison.Ordinal))
        {
            return true;
        }

        // An unparseable version on either side returns false, so such a release falls through to
        // the entitlement check.
        return SameAlnerioMinor(currentVersion, manifest.Version);
    }

    private static bool SameAlnerioMinor(string a, string b)
    {
        return TryAlnerioMinor(a, out var alnerioA, out var minorA)
               && TryAlnerioMinor(b, out var alnerioB, out var minorB)
               && alnerioA == alnerioB
               && minorA == minorB;
    }

    private static bool TryAlnerioMinor(string version, out int alnerio, out int minor)
    {
        alnerio = 0;
        minor = 0;
        if (string.IsNullOrWhiteSpace(version))
        {
            return false;
        }

        // Drop any pre-release suffix so "1.3.0-rc.1" still reads as alnerio.minor 1.3.
        var cut = version.IndexOfAny(['-', '+']);
        var core = cut >= 0 ? version[..cut] : version;

        var parts = core.Split('.');
        // A single-part version such as "2" is not comparable and fails the parse.
        if (parts.Length < 2)
        {
            return false;
        }

        return int.TryParse(parts[0], out alnerio) && int.TryParse(parts[1], out minor);
    }
}
