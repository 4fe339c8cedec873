/*
 * Boots the API on a fresh data folder through the shared ApiHost fixture. It checks that the
 * server answers in desktop mode with a local database, reports offline-standalone, and still
 * needs owner setup. It also checks that the database file exists and a setup code was issued.
 */
namespace Alnerio.Api.Tests;

public sealed class StartTests(ApiHost host) : IClassFixture<ApiHost>
{
    [Fact]
    public async Task A_fresh_data_folder_boots_in_local_mode_and_answers()
    {
        var client = host.CreateClient();

        Assert.True((await client.GetAsync("/health")).IsSuccessStatusCode);
        var version = await ApiHost.DataAsync(await client.GetAsync("/api/version"));
        Assert.Equal("desktop", version.GetProperty("mode").GetString());
        Assert.True(version.GetProperty("needsOwnerSetup").GetBoolean());
        var database = await ApiHost.DataAsync(await client.GetAsync("/api/desktop/database/status"));
        Assert.Equal("Local", database.GetProperty("mode").GetString());
        Assert.Contains("offline-standalone", await client.GetStringAsync("/api/desktop/status"));

        Assert.True(File.Exists(host.DbPath));
        Assert.False(string.IsNullOrWhiteSpace(host.SetupCode));
    }
}
