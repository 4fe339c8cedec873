/*
 * Tests the licence endpoints over a real server. The first test checks the trial report, refuses
 * a licence signed with a throwaway key, and removes a licence file dropped into the data folder.
 * The second restarts the server several times over one kept data folder and checks that a deleted
 * trial state file is rewritten from its database copy with the same expiry.
 */
using System.Net.Http.Json;
using Alnerio.Licensing;

namespace Alnerio.Api.Tests;

public sealed class LicenseTests(ApiHost host) : IClassFixture<ApiHost>
{
    [Fact]
    public async Task The_trial_is_reported_a_foreign_licence_is_refused_and_a_licence_file_is_removed()
    {
        var owner = await host.OwnerAsync();
        var status = await ApiHost.DataAsync(await owner.GetAsync("/api/license"));
        Assert.Equal(("Missing", "Allowed"), (status.GetProperty("state").GetString(), status.GetProperty("salesState").GetString()));
        // A shop set up moments ago must report between 1 and 14 trial days left.
        Assert.InRange(status.GetProperty("daysRemaining").GetInt32(), 1, 14);

        // Signed by a key of the test's own: the program's public key refuses it.
        var (_, privateKey) = LicenseSigning.GenerateKeyPair();
        // A Standard plan starting today, with a fingerprint of 64 'a' characters.
        var draft = LicenseDraft.ForPlan(LicensePlans.Standard, DateOnly.FromDateTime(DateTime.UtcNow)) with
        {
            LicenseId = "foreign-1", CustomerName = "Corner Shop", MachineFingerprint = new string('a', 64),
        };
        var foreign = LicenseIssuance.Sign(draft, privateKey).ToWireFormat();
        var refused = await owner.PostAsJsonAsync("/api/license/import", new { licenseDat = foreign });
        Assert.Equal("LICENSE_SIGNATURE_INVALID", await ApiHost.ErrorCodeAsync(refused));
        // A refused import writes no licence file.
        Assert.False(File.Exists(Path.Combine(host.Root, LicenseStore.LicenseFileName)));

        // A licence file left on disk (copied in by hand) is read, refused, and removed on request.
        File.WriteAllText(Path.Combine(host.Root, LicenseStore.LicenseFileName), foreign);
        var removed = await ApiHost.DataAsync(await owner.DeleteAsync("/api/license"));
        Assert.True(removed.GetProperty("removed").GetBoolean());
        Assert.False(File.Exists(Path.Combine(host.Root, LicenseStore.LicenseFileName)));
        status = await ApiHost.DataAsync(await owner.GetAsync("/api/license"));
        Assert.Equal(("Missing", "Allowed"), (status.GetProperty("state").GetString(), status.GetProperty("salesState").GetString()));
    }

    [Fact]
    public async Task A_deleted_trial_state_file_is_rewritten_from_the_database_copy_and_the_trial_keeps_its_start()
    {
        // This test keeps its own folder instead of the class fixture, because each StartOver host
        // must reuse the same data.
        var root = Path.Combine(Path.GetTempPath(), "alnerio-api-" + Guid.NewGuid().ToString("N"));
        try
        {
            string? expires;
            // The first start creates the owner and records the trial's expiry for the later
            // comparisons.
            using (var first = new StartOver(root))
                expires = (await ApiHost.DataAsync(await (await first.OwnerAsync()).GetAsync("/api/license")))
                    .GetProperty("effectiveExpiresAt").GetString();
            // The next start writes the database copy from the file, with nothing to report.
            using (var second = new StartOver(root))
                Assert.Equal(0, (await RecreatedAsync(second)).GetProperty("totalCount").GetInt32());

            // Only the file copy is removed; the database copy stays.
            File.Delete(Path.Combine(root, "state", "trial.state"));
            // The start after the deletion rewrites the file and records it; the one after finds both copies agreeing.
            for (var start = 0; start < 2; start++)
            {
                using var again = new StartOver(root);
                // Both passes find exactly one TrialAnchorRecreated entry: the first pass's
                // rewrite, with nothing added by the second.
                Assert.Equal(1, (await RecreatedAsync(again)).GetProperty("totalCount").GetInt32());
                var status = await ApiHost.DataAsync(await (await SignInAsync(again)).GetAsync("/api/license"));
                // An OK reason and an unchanged effectiveExpiresAt show that the trial kept its
                // original start.
                Assert.Equal(("OK", expires), (status.GetProperty("salesReasonCode").GetString(), status.GetProperty("effectiveExpiresAt").GetString()));
                Assert.True(File.Exists(Path.Combine(root, "state", "trial.state")));
            }
        }
        finally
        {
            // Pooled SQLite connections are cleared so that the folder's database file can be
            // deleted.
            Microsoft.Data.Sqlite.SqliteConnection.ClearAllPools();
            try { Directory.Delete(root, recursive: true); } catch (IOException) { }
        }
    }

    /// <summary>
    /// Later starts sign in with the owner made on the first start instead of creating it again.
    /// </summary>
    private static async Task<HttpClient> SignInAsync(ApiHost host) =>
        host.Bearer((await host.LoginAsync(ApiHost.OwnerEmail, ApiHost.OwnerPassword)).GetProperty("accessToken").GetString()!);

    private static async Task<System.Text.Json.JsonElement> RecreatedAsync(ApiHost host) =>
        await ApiHost.DataAsync(await (await SignInAsync(host)).GetAsync("/api/settings/audit-log?actions=TrialAnchorRecreated"));

    /// <summary>One start of the server over a data folder kept across starts.</summary>
    private sealed class StartOver(string root) : ApiHost(root);
}
