/*
 * Walks through one owner session. A wrong password is refused. A login gives a token that reads
 * the profile and includes settings:manage. The refresh token yields a working new access token.
 * After logout, the refreshed refresh token no longer works.
 */
using System.Net.Http.Json;

namespace Alnerio.Api.Tests;

public sealed class SignInTests(ApiHost host) : IClassFixture<ApiHost>
{
    [Fact]
    public async Task Login_me_refresh_and_logout()
    {
        // Called only to create the owner and finish setup; its client is not used here.
        await host.OwnerAsync();
        var anonymous = host.CreateClient();

        var wrong = await anonymous.PostAsJsonAsync("/api/auth/login", new { email = ApiHost.OwnerEmail, password = "not-the-password" });
        Assert.Equal("INVALID_CREDENTIALS", await ApiHost.ErrorCodeAsync(wrong));

        var auth = await host.LoginAsync(ApiHost.OwnerEmail, ApiHost.OwnerPassword);
        var client = host.Bearer(auth.GetProperty("accessToken").GetString()!);
        var me = await ApiHost.DataAsync(await client.GetAsync("/api/auth/me"));
        Assert.Equal(ApiHost.OwnerEmail, me.GetProperty("email").GetString());
        var permissions = await ApiHost.DataAsync(await client.GetAsync("/api/auth/me/permissions"));
        Assert.Contains(permissions.GetProperty("permissions").EnumerateArray(), p => p.GetString() == "settings:manage");

        var refreshed = await ApiHost.DataAsync(await anonymous.PostAsJsonAsync("/api/auth/refresh",
            new { refreshToken = auth.GetProperty("refreshToken").GetString() }));
        var renewed = host.Bearer(refreshed.GetProperty("accessToken").GetString()!);
        Assert.True((await renewed.GetAsync("/api/auth/me")).IsSuccessStatusCode);

        await ApiHost.DataAsync(await renewed.PostAsync("/api/auth/logout", null));
        // The token from the refresh answer, not the first login's, is the one shown to be revoked
        // by logout.
        var afterLogout = await anonymous.PostAsJsonAsync("/api/auth/refresh",
            new { refreshToken = refreshed.GetProperty("refreshToken").GetString() });
        Assert.False(afterLogout.IsSuccessStatusCode);
    }
}
