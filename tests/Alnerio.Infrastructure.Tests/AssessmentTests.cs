using Alnerio.Application.Database;
using Alnerio.Infrastructure.SharedPostgres;
using Npgsql;

namespace Alnerio.Infrastructure.Tests;

[Collection("postgres")]
public sealed class AssessmentTests(PostgresFixture pg)
{
    [Theory]
    [InlineData("good", "REACHABLE", "AUTH_OK")]
    [InlineData("wrong-password", "REACHABLE", "AUTH_FAILED")]
    [InlineData("closed-port", "UNREACHABLE", null)]
    public async Task Testing_a_connection_reports_its_reason(string variant, string reachable, string? authentication)
    {
        var server = new NpgsqlConnectionStringBuilder(pg.ServerConnectionString);
        var request = new DatabaseConnectionTestRequest
        {
            Host = server.Host!,
            Port = variant == "closed-port" ? FreePort() : server.Port,
            Database = new NpgsqlConnectionStringBuilder(pg.CreateDatabase()).Database!,
            RuntimeUsername = server.Username!,
            RuntimePassword = variant == "wrong-password" ? "not-the-password" : server.Password!,
            Intent = DatabaseSetupIntent.InitShared,
            SslMode = "Disable",
        };

        var result = await new PostgresDatabaseAssessmentService().AssessAsync(request);

        Assert.Equal(reachable, result.Reachable.Code);
        if (authentication is not null)
            Assert.Equal(authentication, result.Authentication.Code);
        Assert.Equal(variant == "good" ? DatabaseAssessmentOverall.CanInitialize : DatabaseAssessmentOverall.Required,
            result.Overall);
    }

    private static int FreePort()
    {
        var listener = new System.Net.Sockets.TcpListener(System.Net.IPAddress.Loopback, 0);
        listener.Start();
        var port = ((System.Net.IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return port;
    }
}
