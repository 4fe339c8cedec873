/*
 * Exercises the updater core pieces directly inside a temporary folder that each test instance
 * creates and Dispose deletes. ExecutorVerifier gets a manifest signed over a real file's length
 * and SHA-256, after which the file may be altered. UpdateJournal is filled with states and read
 * back by a fresh instance to check which recovery action the last durable state yields.
 * HardenedZipExtractor is given archives holding one path-escaping entry. xUnit creates a new
 * class instance for each test case, so every case gets its own folder.
 */
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text;
using Alnerio.Update.Contracts;
using Alnerio.Updater.Core.Journal;
using Alnerio.Updater.Core.State;
using Alnerio.Updater.Core.Swap;
using Alnerio.Updater.Core.Verification;
using Alnerio.UpdateSigning;

namespace Alnerio.Updater.Core.Tests;

public sealed class UpdaterCoreTests : IDisposable
{
    /// <summary>
    /// Created at construction, and every path in these tests lives under it so Dispose can remove
    /// the whole run.
    /// </summary>
    private readonly string _root = Directory.CreateTempSubdirectory("alnerio-core-").FullName;

    public void Dispose() => Directory.Delete(_root, recursive: true);

    /// <summary>
    /// The untouched artifact must pass and return the manifest; the altered one must fail with a
    /// reason starting with the given prefix.
    /// </summary>
    [Theory]
    [InlineData(false, null)]
    [InlineData(true, "artifact sha256 mismatch")]
    public void ExecutorVerifier_accepts_a_good_staged_release_and_refuses_a_bad_checksum(bool tamper, string? reason)
    {
        var (publicKey, privateKey) = ManifestSigner.GenerateKeyPair();
        var artifact = Path.Combine(_root, "app.zip");
        File.WriteAllBytes(artifact, Encoding.UTF8.GetBytes("release 1.1.0 payload"));
        // Length and hash are computed from the file as first written, so the untampered case
        // matches exactly and only the later rewrite breaks it.
        var signed = ManifestSigner.Sign(new UpdateManifest
        {
            SchemaVersion = 1, ProductId = "alnerio-pos", Flavor = ManifestFlavors.Server, Arch = ManifestArchitectures.X64,
            Channel = "stable", Kind = UpdateKinds.Patch, ReleaseSequence = 7, Version = "1.1.0",
            ArtifactUrl = "https://127.0.0.1/app.zip", ArtifactLength = new FileInfo(artifact).Length,
            ArtifactSha256 = Convert.ToHexStringLower(SHA256.HashData(File.ReadAllBytes(artifact))),
            Updater = new UpdaterInfo { Url = "https://127.0.0.1/updater.zip", Length = 1, Sha256 = new string('0', 64), Version = "1.0.0", MinProtocol = 1 },
            PublishedAt = DateTimeOffset.UtcNow.AddMinutes(-1), ExpiresAt = DateTimeOffset.UtcNow.AddDays(1), KeyId = "",
        }, privateKey);
        if (tamper)
        {
            // Same length, other bytes: only the SHA-256 can tell.
            File.WriteAllBytes(artifact, Encoding.UTF8.GetBytes("release 1.1.0 PAYLOAD"));
        }

        // Product, flavor and arch match the manifest and only the generated public key is
        // trusted, so the artifact bytes are the one difference between the two cases.
        var config = new InstallerOwnedConfig
        {
            ProductId = "alnerio-pos", Flavor = ManifestFlavors.Server, Arch = ManifestArchitectures.X64,
            ServiceName = "AlnerioServer", InstallRoot = _root, TrustedKeys = [TrustedUpdateKey.FromPublicKey(publicKey)],
        };

        // Applied sequence 6 is below the manifest's 7, and the good case passes with it.
        var verdict = ExecutorVerifier.Verify(new UpdateRequest { UpdateId = "alnerio-pos-1.1.0-seq7" }, signed, artifact, config, highestAppliedSequence: 6);

        Assert.Equal(!tamper, verdict.IsValid);
        // No manifest comes back on failure, so the expected version is null in the tampered case.
        Assert.Equal(tamper ? null : "1.1.0", verdict.Manifest?.Version);
        if (reason is not null) Assert.StartsWith(reason, verdict.Reason);
    }

    /// <summary>
    /// Each case writes states up to and including last, so the expected action depends only on
    /// where the sequence stopped.
    /// </summary>
    [Theory]
    [InlineData(UpdateState.HandedOff, ResolutionAction.Resume)]
    [InlineData(UpdateState.Applying, ResolutionAction.Restore)]
    [InlineData(UpdateState.BootVerified, ResolutionAction.Commit)]
    [InlineData(UpdateState.Committed, ResolutionAction.None)]
    public void Journal_decides_recovery_from_the_last_durable_state(UpdateState last, ResolutionAction expected)
    {
        var journal = new UpdateJournal(_root);
        // Appends in lifecycle order and breaks after the target state, so the journal holds a
        // valid prefix of the sequence.
        foreach (var state in new[] { UpdateState.Downloaded, UpdateState.Verified, UpdateState.HandedOff,
                     UpdateState.Applying, UpdateState.BootVerified, UpdateState.Committed })
        {
            journal.Append("seq7-a1", state, 7, "1.1.0");
            if (state == last) break;
        }

        // A crash mid-append leaves a torn last line; it is dropped, not read as corruption.
        File.AppendAllText(journal.JournalPath, "0123456789abcdef {\"ordinal\":");

        // A new instance can only read from disk, so the resolution reflects what was durably
        // written rather than in-memory state.
        var resolution = new UpdateJournal(_root).Resolve();
        Assert.Equal(expected, resolution.Action);
        // The last record is the one before the torn line, which proves that the partial tail was
        // skipped.
        Assert.Equal(last, resolution.LastRecord!.State);
        Assert.Equal(7, resolution.LastRecord.ReleaseSequence);
    }

    [Fact]
    public void Journal_with_a_damaged_middle_record_is_quarantined()
    {
        var journal = new UpdateJournal(_root);
        journal.Append("seq7-a1", UpdateState.Downloaded, 7, "1.1.0");
        journal.Append("seq7-a1", UpdateState.Verified, 7, "1.1.0");
        var lines = File.ReadAllLines(journal.JournalPath);
        // Alters the first record's state text after it was written and keeps an intact line after
        // it, so the damage cannot be mistaken for a torn tail.
        File.WriteAllText(journal.JournalPath, lines[0].Replace("Downloaded", "Applying") + "\n" + lines[1] + "\n");

        Assert.Equal(ResolutionAction.Quarantine, journal.Resolve().Action);
        // Once the journal is corrupt it also refuses appends, so no new state can be layered on a
        // damaged history.
        Assert.Throws<JournalCorruptException>(() => journal.Append("seq7-a1", UpdateState.HandedOff, 7, "1.1.0"));
    }

    /// <summary>
    /// Covers parent traversal, traversal after a real folder, backslash separators and a rooted
    /// path.
    /// </summary>
    [Theory]
    [InlineData("../escape.txt")]
    [InlineData("app/../../escape.txt")]
    [InlineData("..\\escape.txt")]
    [InlineData("/escape.txt")]
    public void HardenedZipExtractor_refuses_an_entry_that_escapes_its_folder(string entryName)
    {
        var zip = Path.Combine(_root, "release.zip");
        using (var archive = ZipFile.Open(zip, ZipArchiveMode.Create))
        {
            // A legitimate entry comes first, so the test can check what extraction left behind
            // before it hit the bad entry.
            using (var writer = new StreamWriter(archive.CreateEntry("app/ok.txt").Open())) writer.Write("ok");
            using (var writer = new StreamWriter(archive.CreateEntry(entryName).Open())) writer.Write("evil");
        }

        var destination = Path.Combine(_root, "versions", "1.1.0");
        Assert.Throws<ZipExtractionException>(() => new HardenedZipExtractor().Extract(zip, destination));

        // The earlier entry stays extracted, so a refusal does not empty the destination.
        Assert.True(File.Exists(Path.Combine(destination, "app", "ok.txt")));
        // Neither the destination's parent nor the temp root got the escaping file.
        Assert.False(File.Exists(Path.Combine(_root, "versions", "escape.txt")));
        Assert.False(File.Exists(Path.Combine(_root, "escape.txt")));
    }
}
