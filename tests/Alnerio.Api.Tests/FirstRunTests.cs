/*
 * Runs first-run provisioning over HTTP against the one ApiHost that xUnit shares across this
 * class. A request with a wrong setup code is refused. The helper then creates the owner, and the
 * version endpoint stops asking for owner setup. The shop setup call marks the tenant complete,
 * and its stored outcome can be read back.
 */
using System.Net.Http.Json;

namespace Alnerio.Api.Tests;

public sealed class FirstRunTests(ApiHost host) : IClassFixture<ApiHost>
{
    [Fact]
    public async Task The_setup_code_creates_the_owner_and_shop_setup_completes_it()
    {
        var stranger = host.CreateClient();
        stranger.DefaultRequestHeaders.Add("X-Alnerio-Setup-Code", "WRONG123");
        // The wrong code goes on the setup-code header with the same owner email used later, so
        // the CreateOwnerAsync call that follows must still succeed after this refusal.
        var refused = await stranger.PostAsJsonAsync("/api/auth/create-owner",
            new { email = ApiHost.OwnerEmail, password = ApiHost.OwnerPassword, fullName = "Intruder" });
        Assert.False(refused.IsSuccessStatusCode);

        var auth = await host.CreateOwnerAsync();
        Assert.Equal(ApiHost.OwnerEmail, auth.GetProperty("user").GetProperty("email").GetString());
        var owner = host.Bearer(auth.GetProperty("accessToken").GetString()!);
        var version = await ApiHost.DataAsync(await owner.GetAsync("/api/version"));
        Assert.False(version.GetProperty("needsOwnerSetup").GetBoolean());

        var settings = await ApiHost.DataAsync(await owner.PostAsJsonAsync("/api/settings/setup", new
        {
            businessType = "retail", businessNameAr = "متجر", businessNameEn = "Corner Shop",
            seedSampleData = false, telemetryOptIn = false,
        }));
        Assert.True(settings.GetProperty("isSetupComplete").GetBoolean());
        Assert.Equal("Corner Shop", settings.GetProperty("name").GetString());
        // The settings read carries the stored setup outcome, as the setup answer did.
        var read = await ApiHost.DataAsync(await owner.GetAsync("/api/settings/tenant"));
        Assert.Equal(settings.GetProperty("setupOutcome").GetRawText(), read.GetProperty("setupOutcome").GetRawText());
    }
}
