/*
 * Drives the backup endpoints as the shop owner: it makes one backup, checks that the list and the
 * status report both name that file, then checks that restoring an absent file is refused while
 * the server keeps answering.
 */
using System.Net.Http.Json;

namespace Alnerio.Api.Tests;

public sealed class BackupTests(ApiHost host) : IClassFixture<ApiHost>
{
    [Fact]
    public async Task A_backup_is_created_listed_and_reported()
    {
        var owner = await host.OwnerAsync();

        var backup = await ApiHost.DataAsync(await owner.PostAsync("/api/backups", null));
        var fileName = backup.GetProperty("fileName").GetString()!;
        Assert.True(backup.GetProperty("sizeBytes").GetInt64() > 0);

        var list = await ApiHost.DataAsync(await owner.GetAsync("/api/backups"));
        Assert.Contains(list.EnumerateArray(), b => b.GetProperty("fileName").GetString() == fileName);
        var status = await ApiHost.DataAsync(await owner.GetAsync("/api/backups/status"));
        Assert.Equal(fileName, status.GetProperty("lastSuccessFile").GetString());
        // The count is exactly 1 because this class's host starts over a fresh data folder and
        // this is its only test.
        Assert.Equal(1, status.GetProperty("backupCount").GetInt32());

        // A restore of a file that is not there is refused, and the server stays up.
        Assert.Equal("VALIDATION_ERROR", await ApiHost.ErrorCodeAsync(
            await owner.PostAsJsonAsync("/api/backups/restore", new { fileName = "pos-20000101.db" })));
        Assert.True((await owner.GetAsync("/api/backups")).IsSuccessStatusCode);
    }
}
