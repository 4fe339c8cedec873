using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;

namespace Alnerio.UpdateSigning;

/// <summary>
/// Persists the verified key set and tracks its version (ADR-005 Phase B). Mirrors
/// TimestampStore: a separate file the updater — which runs elevated and does not
/// download updates — owns, written atomically.
///
/// Apply-time version monotonicity is taken from the persisted key set, not from a
/// timestamp whose signing identity could rotate: once a key set is adopted, its
/// version is the ceiling, and it can only advance through another recovery-signed
/// key set.
/// </summary>
public sealed class TrustedKeySetStore
{
    public const string FileName = "trusted-keyset.json";

    private readonly string _stateDir;
    private readonly IReadOnlyCollection<TrustedUpdateKey> _recoveryKeys;
    private readonly string _productId;

    public TrustedKeySetStore(string stateDir, IReadOnlyCollection<TrustedUpdateKey> recoveryKeys, string productId = UpdateTrustAnchors.ProductId)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(stateDir);
        _stateDir = stateDir;
        _recoveryKeys = recoveryKeys ?? throw new ArgumentNullException(nameof(recoveryKeys));
        _productId = productId;
    }

    public string FilePath => Path.Combine(_stateDir, FileName);

    public IReadOnlyCollection<TrustedUpdateKey> RecoveryKeys => _recoveryKeys;

    /// <summary>
    /// The persisted key set, verified, or null when none is stored. An unreadable,
    /// corrupt, or unverified file is returned as a FAILED result rather than as
    /// "none" — a machine that tampered with its own cache should not be able to
    /// fall back to the signing keys it was shipped with.
    /// </summary>
    public KeySetVerificationResult? ReadPersisted()
    {
        string json;
        try
        {
            // Only a missing file counts as no key set; any other failure becomes an invalid
            // result so the caller cannot fall back to the baked keys.
            if (!File.Exists(FilePath))
            {
                return null;
            }

            json = File.ReadAllText(FilePath);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            return KeySetVerificationResult.Invalid($"persisted key set unreadable: {ex.Message}");
        }

        try
        {
            // Every read re-verifies the file, so a file edited after adoption is never trusted on
            // the strength of an earlier check.
            return KeySetSigner.Verify(SignedKeySet.FromJson(json), _recoveryKeys, _productId);
        }
        catch (FormatException ex)
        {
            return KeySetVerificationResult.Invalid($"persisted key set malformed: {ex.Message}");
        }
    }

    /// <summary>
    /// The version floor update checking must clear: the persisted key set's version,
    /// or 0 when none is held (baked-keys fallback) or the persisted one fails
    /// verification — in that case it is not trusted as a floor either.
    /// </summary>
    public long CurrentVersion()
    {
        var existing = ReadPersisted();
        // An invalid persisted set yields 0 here, but adoption can still only write a set with
        // version 1 or above.
        return existing is { IsValid: true, KeySet: not null } ? existing.KeySet!.KeySetVersion : 0;
    }

    /// <summary>
    /// The release keys update checking must trust right now: the persisted key set's,
    /// or <paramref name="baked"/> when none is held. A held key set that fails
    /// verification — tampered, recovery-key-mismatched, or an unrecognised future
    /// schema — yields EMPTY, which forces checks to fail closed rather than falling
    /// back to the shipped baseline. Keying trust off VERIFICATION (not schema support)
    /// is what keeps post-rotation identity intact under downgrade/schema attacks.
    /// </summary>
    public IReadOnlyCollection<TrustedUpdateKey> EffectiveReleaseKeys(IReadOnlyCollection<TrustedUpdateKey> baked)
    {
        var existing = ReadPersisted();
        if (existing is null)
        {
            return baked;
        }

        // An empty key list makes every release check fail closed.
        return existing.IsValid
            ? existing.ReleaseKeys
            : Array.Empty<TrustedUpdateKey>();
    }

    /// <summary>
    /// Verify and persist a candidate key set. Returns false with a reason when the
    /// candidate is unsigned by a recovery key, malformed, from another product, or
    /// not strictly newer than the version already held — the same monotonic discipline
    /// the timestamp store applies, one level up.
    /// </summary>
    public bool TryAdopt(string candidateJson, out string reason)
    {
        SignedKeySet signed;
        try
        {
            signed = SignedKeySet.FromJson(candidateJson);
        }
        catch (FormatException ex)
        {
            reason = ex.Message;
            return false;
        }

        var result = KeySetSigner.Verify(signed, _recoveryKeys, _productId);
        if (!result.IsValid || result.KeySet is null)
        {
            reason = result.Reason ?? "key set failed verification";
            return false;
        }

        // The floor is read from disk again, so a corrupt held file lowers it to 0 and lets any
        // valid recovery-signed set replace it.
        var current = CurrentVersion();
        // The version must strictly increase: resubmitting the held version is rejected the same
        // way as a rollback.
        if (result.KeySet.KeySetVersion <= current)
        {
            reason = $"key set version {result.KeySet.KeySetVersion} is not newer than the held version {current}";
            return false;
        }

        Directory.CreateDirectory(_stateDir);
        var temp = FilePath + ".tmp";
        // The original signed form is persisted rather than the parsed set, so later reads can
        // re-verify the signature.
        File.WriteAllText(temp, signed.ToJson());
        // Writing to a temporary file and then moving it over the target means readers see either
        // the old file or the new one, never a partial write.
        File.Move(temp, FilePath, overwrite: true);

        reason = string.Create(CultureInfo.InvariantCulture, $"adopted key set version {result.KeySet.KeySetVersion} ({result.ReleaseKeys!.Count} release key(s): {string.Join(", ", result.ReleaseKeys!.Select(k => k.KeyId))})");
        return true;
    }
}
