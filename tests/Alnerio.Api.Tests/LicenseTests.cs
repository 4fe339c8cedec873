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
        Assert.InRange(status.GetProperty("daysRemaining").GetInt32(), 1, 14);

        // Signed by a key of the test's own: the program's public key refuses it.
        var (_, privateKey) = LicenseSigning.GenerateKeyPair();
        var draft = LicenseDraft.ForPlan(LicensePlans.Standard, DateOnly.FromDateTime(DateTime.UtcNow)) with
        {
            LicenseId = "foreign-1", CustomerName = "Corner Shop", MachineFingerprint = new string('a', 64),
        };
        var foreign = LicenseIssuance.Sign(draft, privateKey).ToWireFormat();
        var refused = await owner.PostAsJsonAsync("/api/license/import", new { licenseDat = foreign });
        Assert.Equal("LICENSE_SIGNATURE_INVALID", await ApiHost.ErrorCodeAsync(refused));
        Assert.False(File.Exists(Path.Combine(host.Root, LicenseStore.LicenseFileName)));

        // A licence file left on disk (copied in by hand) is read, refused, and removed on request.
        File.WriteAllText(Path.Combine(host.Root, LicenseStore.LicenseFileName), foreign);
        var removed = await ApiHost.DataAsync(await owner.DeleteAsync("/api/license"));
        Assert.True(removed.GetProperty("removed").GetBoolean());
        Assert.False(File.Exists(Path.Combine(host.Root, LicenseStore.LicenseFileName)));
        status = await ApiHost.DataAsync(await owner.GetAsync("/api/license"));
        Assert.Equal(("Missing", "Allowed"), (status.GetProperty("state").GetString(), status.GetProperty("salesState").GetString()));
    }
}
