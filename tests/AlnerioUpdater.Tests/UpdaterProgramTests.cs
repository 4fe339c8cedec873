/*
 * Runs Program.Run end to end. The first test calls it directly with bad configs and reads stderr.
 * The rest use UpdaterHarness to start the updater, stage releases and drop requests, then check
 * the apply history, the active tree and what /health reports. Together they cover lock
 * contention, commit, rollback, refusal before the app is touched, recovery after an interrupted
 * apply, and key set adoption.
 */
using Alnerio.Update.Contracts;
using Alnerio.UpdateSigning;

namespace AlnerioUpdater.Tests;

public class UpdaterProgramTests
{
    /// <summary>
    /// Covers an absent file, truncated JSON, and a complete config with a flavor the program
    /// refuses; each must exit 2 and write the quoted text to stderr.
    /// </summary>
    [Theory]
    [InlineData(null, "was not found")]
    [InlineData("{ \"Updater\": { ", "Failed to load configuration")]
    [InlineData("{ \"Updater\": { \"DataRoot\": \"d\", \"InstallDir\": \"i\", \"ServiceName\": \"s\", \"HealthUrl\": \"http://127.0.0.1:1/health\", \"Flavor\": \"desktop\", \"Arch\": \"x64\", \"ProductId\": \"alnerio-pos\" } }", "Flavor 'desktop'")]
    public void Start_with_a_missing_or_malformed_config_exits_2_with_the_reason(string? config, string reason)
    {
        // The path is never created when config is null, which gives the not-found case.
        var path = Path.Combine(Path.GetTempPath(), $"updater-{Guid.NewGuid():N}.json");
        if (config is not null) File.WriteAllText(path, config);
        var stderr = new StringWriter();
        // Console.Error is restored in the finally, so a failing assert does not leave later tests
        // writing into this buffer.
        var original = Console.Error;
        Console.SetError(stderr);
        try
        {
            Assert.Equal(2, Program.Run([], path));
        }
        finally
        {
            Console.SetError(original);
            File.Delete(path);
        }
        Assert.Contains(reason, stderr.ToString());
    }

    [Fact]
    public async Task Start_takes_the_single_instance_lock_and_watches_the_request_inbox()
    {
        using var h = new UpdaterHarness();
        var updater = await h.StartAsync();

        // A second Run on the same config, while the first still holds the lock, must exit 3.
        Assert.Equal(3, Program.Run([], h.ConfigPath));
        // No release is staged for this id, so the request is taken and finished as UnknownUpdate
        // under an attempt id carrying the request's seq7.
        await h.DropAsync("update-request.json", h.Request("alnerio-pos-9.9.9-seq7"));
        Assert.Equal(("seq7-a1", "UnknownUpdate"), (h.History().Last().Id, h.History().Last().Outcome));

        Assert.Equal(0, await updater.StopAsync());
    }

    [Fact]
    public async Task Apply_verifies_switches_the_tree_and_commits_when_health_reports_the_new_version()
    {
        using var h = new UpdaterHarness();
        var updater = await h.StartAsync();
        // Records the process id so the test can show after the apply that the app was restarted.
        var pidBefore = h.App.Query().ProcessId;

        await h.DropAsync("update-request.json", h.Request(h.StageRelease("1.1.0", seq: 3)));

        // active.version shows the switched tree, a new process id shows a restart, and /health
        // reports the zip's version.
        Assert.Equal("1.1.0", h.ActiveVersion);
        Assert.NotEqual(pidBefore, h.App.Query().ProcessId);
        Assert.Equal("1.1.0", await h.AppVersionAsync());
        var history = h.History();
        // One apply writes exactly a started record and a finished record.
        Assert.Equal(["started", "finished"], history.Select(r => r.Phase));
        Assert.Equal(("seq3-a1", "1.1.0", "Committed"), (history[1].Id, history[1].To, history[1].Outcome));
        await updater.StopAsync();
    }

    [Fact]
    public async Task Apply_rolls_back_to_the_previous_tree_when_health_never_reports_the_new_version()
    {
        using var h = new UpdaterHarness();
        var updater = await h.StartAsync();

        // The zip reports 1.0.9 while the manifest expects 1.1.0, so health never matches within
        // the default budget.
        await h.DropAsync("update-request.json", h.Request(h.StageRelease("1.1.0", seq: 3, appVersion: "1.0.9")));

        Assert.Equal("1.0.0", await h.AppVersionAsync());
        // Rollback brings back the first tree's version.txt as well as the running version.
        Assert.Equal("1.0.0", File.ReadAllText(Path.Combine(h.Install, "version.txt")));
        Assert.Equal("RolledBack", h.History().Last().Outcome);
        await updater.StopAsync();
    }

    [Theory]
    [InlineData("signature", "UnknownUpdate")]
    [InlineData("checksum", "VerificationFailed")]
    public async Task Apply_refuses_a_bad_signature_or_checksum_before_anything_stops(string tamper, string outcome)
    {
        using var h = new UpdaterHarness();
        var updater = await h.StartAsync();
        var pidBefore = h.App.Query().ProcessId;

        await h.DropAsync("update-request.json", h.Request(h.StageRelease("1.1.0", seq: 3, tamper: tamper)));

        // A refused request leaves a single record, with no separate started record.
        Assert.Equal(outcome, h.History().Single().Outcome);
        // An unchanged process id and no active.version show that the app was never stopped and no
        // tree was switched.
        Assert.Equal(pidBefore, h.App.Query().ProcessId);
        Assert.Null(h.ActiveVersion);
        await updater.StopAsync();
    }

    [Fact]
    public async Task Resume_resolves_an_apply_interrupted_mid_way_from_the_journal_at_the_next_start()
    {
        using var h = new UpdaterHarness();
        // A one-minute health budget keeps the apply waiting in boot verification long enough to
        // stop the updater partway through.
        var first = await h.StartAsync(healthBudget: TimeSpan.FromMinutes(1));
        await h.DropAsync("update-request.json", h.Request(h.StageRelease("1.1.0", seq: 3, appVersion: "1.0.9")), waitTaken: false);
        // Interrupted after the tree was switched, while boot verification waits for health.
        await UpdaterHarness.WaitUntilAsync(() => h.ActiveVersion == "1.1.0");
        // Taken before it runs, so a kill here leaves no drop to apply again.
        Assert.False(File.Exists(Path.Combine(h.Requests, "update-request.json")));
        await first.StopAsync();
        // Only a started record exists, so the apply is unfinished on disk.
        Assert.Equal("started", h.History().Last().Phase);

        // The next start must finish the same attempt from the journal, and because the app still
        // never reports 1.1.0 it ends as RolledBack.
        var second = await h.StartAsync();
        await UpdaterHarness.WaitUntilAsync(() => h.History().Last().Phase == "finished");

        Assert.Equal(("seq3-a1", "RolledBack"), (h.History().Last().Id, h.History().Last().Outcome));
        Assert.Equal("1.0.0", await h.AppVersionAsync());
        await second.StopAsync();
    }

    [Fact]
    public async Task A_relayed_key_set_is_adopted_only_when_signed_by_the_recovery_key()
    {
        using var h = new UpdaterHarness();
        var updater = await h.StartAsync();
        var set = new UpdateKeySet
        {
            SchemaVersion = 1, ProductId = "alnerio-pos", KeySetVersion = 1, IssuedAt = DateTimeOffset.UtcNow,
            ReleaseKeys = [Convert.ToBase64String(ManifestSigner.GenerateKeyPair().PublicKey)],
        };
        // Adopted sets are written to the state folder under the store's file name, and that
        // file's presence is the signal checked here.
        var adoptedPath = Path.Combine(h.State, TrustedKeySetStore.FileName);

        // Signed by a freshly generated key that the config does not list: the file is taken but
        // not adopted.
        await h.DropAsync("keyset.json", KeySetSigner.Sign(set, ManifestSigner.GenerateKeyPair().PrivateKey).ToJson());
        Assert.False(File.Exists(adoptedPath));

        // The same set signed with the configured recovery key is adopted.
        await h.DropAsync("keyset.json", KeySetSigner.Sign(set, h.RecoveryKey.Private).ToJson());
        Assert.True(File.Exists(adoptedPath));
        await updater.StopAsync();
    }
}
