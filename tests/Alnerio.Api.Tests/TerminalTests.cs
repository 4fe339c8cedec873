/*
 * Walks one till through pairing and revocation against the ApiHost fixture. A pair call with a
 * non-matching PIN fails. A proper pairing yields a registration token that an anonymous client
 * trades for a host access token. Once the owner deletes the terminal, the same token is refused
 * with TERMINAL_REVOKED.
 */
using System.Net.Http.Json;

namespace Alnerio.Api.Tests;

public sealed class TerminalTests(ApiHost host) : IClassFixture<ApiHost>
{
    [Fact]
    public async Task A_paired_till_gets_a_host_token_until_it_is_revoked()
    {
        var owner = await host.OwnerAsync();
        var pairing = await ApiHost.DataAsync(await owner.GetAsync("/api/terminals/pairing-info"));
        var anonymous = host.CreateClient();

        // Sent without any bearer token, as a till does before it holds credentials. This PIN is
        // not the pairing PIN, so the call must not succeed.
        var wrongPin = await anonymous.PostAsJsonAsync("/api/terminals/pair", new
        {
            tenantId = pairing.GetProperty("tenantId").GetGuid(), pin = "000000x", terminalName = "Till 0",
            branchId = pairing.GetProperty("branchId").GetGuid(), boundPrinterId = (Guid?)null,
        });
        Assert.False(wrongPin.IsSuccessStatusCode);

        var paired = await host.PairTillAsync(owner);
        var terminalId = paired.GetProperty("terminal").GetProperty("id").GetGuid();
        // This object is sent again after revocation, so the later refusal can only come from the
        // deleted terminal and not from a different token.
        var registration = new { registrationToken = paired.GetProperty("registrationToken").GetString() };

        var hostToken = await ApiHost.DataAsync(await anonymous.PostAsJsonAsync("/api/devices/hosts/token", registration));
        Assert.False(string.IsNullOrEmpty(hostToken.GetProperty("accessToken").GetString()));
        var terminals = await ApiHost.DataAsync(await owner.GetAsync("/api/terminals"));
        Assert.Contains(terminals.EnumerateArray(), t => t.GetProperty("id").GetGuid() == terminalId);

        await ApiHost.DataAsync(await owner.DeleteAsync($"/api/terminals/{terminalId}"));
        var refused = await anonymous.PostAsJsonAsync("/api/devices/hosts/token", registration);
        Assert.Equal("TERMINAL_REVOKED", await ApiHost.ErrorCodeAsync(refused));
    }
}
