using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Mvc.Testing;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Hosting;

// The program keeps process-wide state (the Serilog static logger), so one host starts at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Alnerio.Api.Tests;

/// <summary>
/// The real Program over a fresh data folder (root/data/pos.db, secrets under root/secrets),
/// started as an installed desktop server would be (Production, --db-path).
/// </summary>
public class ApiHost : WebApplicationFactory<Program>
{
    public const string OwnerEmail = "owner@shop.test";
    public const string OwnerPassword = "Owner#Pass123";

    private readonly bool _ownsRoot;
    private HttpClient? _owner;

    public ApiHost()
    {
        Root = Path.Combine(Path.GetTempPath(), "alnerio-api-" + Guid.NewGuid().ToString("N"));
        _ownsRoot = true;
    }

    /// <summary>One start over a data folder the caller keeps across starts (and deletes).</summary>
    protected ApiHost(string root) => Root = root;

    public string Root { get; }
    public string DbPath => Path.Combine(Root, "data", "pos.db");

    /// <summary>The first-run setup code, where the server writes it for the person at the machine.</summary>
    public string SetupCode => File.ReadAllText(Path.Combine(Root, "secrets", "setup-code.txt")).Trim();

    protected override void ConfigureWebHost(IWebHostBuilder builder)
    {
        builder.UseEnvironment("Production");
        builder.UseSetting("db-path", DbPath);
    }

    /// <summary>A client proving presence with the setup code the server wrote for this machine.</summary>
    public HttpClient PresentClient()
    {
        var client = CreateClient();
        client.DefaultRequestHeaders.Add("X-Alnerio-Setup-Code", SetupCode);
        return client;
    }

    /// <summary>Creates the owner with the setup code (once).</summary>
    public async Task<JsonElement> CreateOwnerAsync()
    {
        var response = await PresentClient().PostAsJsonAsync("/api/auth/create-owner",
            new { email = OwnerEmail, password = OwnerPassword, fullName = "Shop Owner" });
        return await DataAsync(response);
    }

    /// <summary>A client signed in as the owner of a shop whose first run is done.</summary>
    public async Task<HttpClient> OwnerAsync()
    {
        if (_owner is not null) return _owner;
        var auth = await CreateOwnerAsync();
        var client = Bearer(auth.GetProperty("accessToken").GetString()!);
        await DataAsync(await client.PostAsJsonAsync("/api/settings/setup", new
        {
            businessType = "retail", businessNameAr = "متجر", businessNameEn = "Corner Shop",
            seedSampleData = false, telemetryOptIn = false,
        }));
        return _owner = client;
    }

    /// <summary>Signs in; with a till's registration token, as that till.</summary>
    public async Task<JsonElement> LoginAsync(string email, string password, string? terminalRegistrationToken = null)
    {
        object body = terminalRegistrationToken is null ? new { email, password } : new { email, password, terminalRegistrationToken };
        var response = await CreateClient().PostAsJsonAsync("/api/auth/login", body);
        return (await DataAsync(response)).GetProperty("auth");
    }

    /// <summary>Pairs a till with the PIN the owner reads from the pairing info; returns the pairing answer (terminal, registrationToken).</summary>
    public async Task<JsonElement> PairTillAsync(HttpClient owner, string terminalName = "Till 1")
    {
        var pairing = await DataAsync(await owner.GetAsync("/api/terminals/pairing-info"));
        return await DataAsync(await CreateClient().PostAsJsonAsync("/api/terminals/pair", new
        {
            tenantId = pairing.GetProperty("tenantId").GetGuid(), pin = pairing.GetProperty("pin").GetString(),
            terminalName, branchId = pairing.GetProperty("branchId").GetGuid(), boundPrinterId = (Guid?)null,
        }));
    }

    public HttpClient Bearer(string token)
    {
        var client = CreateClient();
        client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", token);
        return client;
    }

    /// <summary>The "data" of a successful API response; fails the test with the body otherwise.</summary>
    public static async Task<JsonElement> DataAsync(HttpResponseMessage response)
    {
        var body = await response.Content.ReadAsStringAsync();
        Assert.True(response.IsSuccessStatusCode, $"{(int)response.StatusCode}: {body}");
        return JsonDocument.Parse(body).RootElement.GetProperty("data").Clone();
    }

    /// <summary>The errorCode of a refused API response.</summary>
    public static async Task<string?> ErrorCodeAsync(HttpResponseMessage response)
    {
        var body = await response.Content.ReadAsStringAsync();
        Assert.False(response.IsSuccessStatusCode, body);
        return JsonDocument.Parse(body).RootElement.GetProperty("errorCode").GetString();
    }

    /// <summary>Extra configuration the server starts with (e.g. <c>Update:ManifestUrl</c>, <c>webroot</c>); set before the first client.</summary>
    public Dictionary<string, string?> Settings { get; } = new();

    protected override IHost CreateHost(IHostBuilder builder)
    {
        builder.ConfigureHostConfiguration(config => config.AddInMemoryCollection(Settings));
        return base.CreateHost(builder);
    }

    protected override void Dispose(bool disposing)
    {
        base.Dispose(disposing);
        Microsoft.Data.Sqlite.SqliteConnection.ClearAllPools();
        if (!_ownsRoot) return;
        try { Directory.Delete(Root, recursive: true); } catch (IOException) { } catch (UnauthorizedAccessException) { }
    }
}
