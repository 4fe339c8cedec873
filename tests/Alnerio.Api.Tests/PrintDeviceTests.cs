/*
 * Tests printing end to end against an ApiHost built for each test instance. Each printer queue is
 * a folder under the spool directory, and each printed job appears as a file in it. OpenShopAsync
 * must run first, because it fills the owner client and the branch and product ids that the other
 * helpers use. CreatePrinterAsync, SellAsync and Jobs build printers, closed sales and file
 * counts, and WaitForAsync polls until background printing catches up. The last test also starts
 * the separate host program as a child process against a real Kestrel port.
 */
using System.Diagnostics;
using System.Net.Http.Json;
using System.Text.Json;
using Microsoft.AspNetCore.Hosting.Server;
using Microsoft.AspNetCore.Hosting.Server.Features;
using Microsoft.Extensions.DependencyInjection;

namespace Alnerio.Api.Tests;

/// <summary>
/// Printers, templates, receipts and device hosts on the started server. Printers are queues of the
/// folder spooler stand-in (one sub-folder per queue under ALNERIO_PRINT_SPOOLER_DIR).
/// </summary>
public sealed class PrintDeviceTests : IDisposable
{
    /// <summary>
    /// This is a process-wide variable that points printing at the spool root; the constructor sets
    /// it, and Dispose puts back the value it had before.
    /// </summary>
    private const string SpoolerVariable = "ALNERIO_PRINT_SPOOLER_DIR";

    private readonly ApiHost _host = new();
    /// <summary>
    /// Field initializers run before the constructor body, so this captures the value from before
    /// this instance overwrote it; null means it was unset.
    /// </summary>
    private readonly string? _previousSpooler = Environment.GetEnvironmentVariable(SpoolerVariable);
    private readonly string _spool;
    /// <summary>
    /// Set by OpenShopAsync; every helper that calls the API through this client, or reads the
    /// branch and product ids, needs that call made first.
    /// </summary>
    private HttpClient _owner = null!;
    private Guid _branchId;
    private Guid _productId;

    public PrintDeviceTests()
    {
        // xUnit builds a new instance for each test, so each test gets its own host, its own spool
        // folder under that host's root, and its own variable setting.
        _spool = Path.Combine(_host.Root, "spool");
        Directory.CreateDirectory(_spool);
        Environment.SetEnvironmentVariable(SpoolerVariable, _spool);
    }

    [Fact]
    public async Task A_printer_and_a_receipt_template_are_set_up_and_previewed()
    {
        await OpenShopAsync();
        // CreatePrinterAsync also makes the Front folder, so this printer has a queue folder that
        // its jobs can be written into.
        var printer = await CreatePrinterAsync("Front", "server");
        Assert.Equal("server", printer.GetProperty("hostId").GetString());

        var blocks = new List<object>
        {
            new { id = "hdr", type = "header", order = 0, alignment = "center", config = new { showBusinessName = true } },
            new { id = "items", type = "items_table", order = 1, config = new { showHeaders = true } },
            new { id = "tot", type = "totals", order = 2, config = new { } },
        };
        // Content serializes the list as an object with a blocks property, so the template is
        // created with three blocks and then updated with the list once it has grown to four.
        var created = await ApiHost.DataAsync(await _owner.PostAsJsonAsync("/api/printing/templates", new
        {
            name = "Shop receipt", templateType = "Receipt", content = Content(blocks), paperWidth = 80,
        }));
        // A size of 120 lies inside the range that the next test probes from both ends with 10 and
        // 900.
        blocks.Add(new { id = "qr", type = "qr_code", order = 3, alignment = "center", config = new { size = 120, content = "https://shop.test/r" } });
        var changed = await ApiHost.DataAsync(await _owner.PutAsJsonAsync($"/api/printing/templates/{created.GetProperty("id")}",
            new { name = "Shop receipt", content = Content(blocks), paperWidth = 80 }));
        Assert.Contains("qr_code", changed.GetProperty("content").GetString());

        // The preview sends the block list itself together with a printer id rather than a stored
        // template id, and the image comes back as base64.
        var preview = await ApiHost.DataAsync(await _owner.PostAsJsonAsync("/api/printing/templates/preview",
            new { content = Content(blocks), paperWidth = 80, printerId = printer.GetProperty("id").GetGuid() }));
        var png = Convert.FromBase64String(preview.GetProperty("image").GetString()!);
        // The first four bytes must match the start of the PNG signature, and the 5,000-byte floor
        // demands a real rendered picture rather than a tiny one.
        Assert.Equal(new byte[] { 0x89, (byte)'P', (byte)'N', (byte)'G' }, png[..4]);
        Assert.True(png.Length > 5_000);
    }

    /// <summary>
    /// Both sizes must be refused as VALIDATION_ERROR with QR_SIZE_OUT_OF_RANGE in the body, while
    /// 120 is accepted above, so the allowed range lies between 10 and 900.
    /// </summary>
    [Theory]
    [InlineData(10)]
    [InlineData(900)]
    public async Task A_template_whose_qr_code_is_out_of_bounds_is_refused(int size)
    {
        await OpenShopAsync();
        var blocks = new[] { new { id = "qr", type = "qr_code", order = 0, config = new { size, content = "x" } } };
        var refused = await _owner.PostAsJsonAsync("/api/printing/templates", new
        {
            name = "Bad QR", templateType = "Receipt", content = Content(blocks), paperWidth = 80,
        });
        Assert.Equal("VALIDATION_ERROR", await ApiHost.ErrorCodeAsync(refused));
        Assert.Contains("QR_SIZE_OUT_OF_RANGE", await refused.Content.ReadAsStringAsync());
    }

    [Fact]
    public async Task Sales_print_receipts_copies_and_kitchen_slips_and_a_failing_job_dies()
    {
        await OpenShopAsync();
        // Front is made the default here, and that is where the till's receipt lands once the
        // till's own printer is switched off.
        await CreatePrinterAsync("Front", "server", isDefault: true);
        // The first listed department is used for every sale in this test, and a shift with a zero
        // opening balance is opened before any sale.
        var departmentId = (await ApiHost.DataAsync(await _owner.GetAsync("/api/settings/departments")))[0].GetProperty("id").GetGuid();
        await ApiHost.DataAsync(await _owner.PostAsJsonAsync("/api/shifts", new { branchId = _branchId, openingBalance = 0 }));

        // Closing a sale prints its receipt on the server's own printer; a reprint is a copy.
        var ticketId = await SellAsync(_owner, departmentId, sendToKitchen: false);
        // Printing runs in the background, so the file count is polled: 1 after the close, 2 after
        // the reprint, 3 after the resend and 4 after the resolve.
        await WaitForAsync(() => Jobs("Front").Count == 1);
        var reprint = await ApiHost.DataAsync(await _owner.PostAsJsonAsync($"/api/pos/tickets/{ticketId}/reprint", new { }));
        Assert.Equal("Copy", reprint.GetProperty("kind").GetString());
        await WaitForAsync(() => Jobs("Front").Count == 2);
        var receipts = await ApiHost.DataAsync(await _owner.GetAsync($"/api/pos/tickets/{ticketId}/receipts"));
        // Order sorts the kinds, so the check holds whatever order the server lists the receipts
        // in.
        Assert.Equal(["Copy", "Original"], receipts.EnumerateArray().Select(r => r.GetProperty("kind").GetString()).Order());

        // A resend within the window queues one more copy and moves the generation; a stale screen loses.
        var resend = $"/api/pos/receipts/{receipts.EnumerateArray().Single(r => r.GetProperty("kind").GetString() == "Original").GetProperty("id")}/resend";
        Assert.Equal("RECEIPT_RECOVERY_CHANGED", await ApiHost.ErrorCodeAsync(await _owner.PostAsJsonAsync(resend, new { expectedGeneration = 2, idempotencyKey = "stale" })));
        var resent = await ApiHost.DataAsync(await _owner.PostAsJsonAsync(resend, new { expectedGeneration = 1, idempotencyKey = "resend" }));
        Assert.Equal(2, resent.GetProperty("dispatchGeneration").GetInt32());
        await WaitForAsync(() => Jobs("Front").Count == 3);

        // A till's receipt stuck for its offline host is resolved: with the till's printer switched off, the
        // replacement prints on the shop's default printer and the receipt reads Printed.
        var paired = await _host.PairTillAsync(_owner);
        var tillHost = paired.GetProperty("terminal").GetProperty("id").GetString()!;
        // No folder is made for this printer, because its jobs belong to the till's host, which is
        // not running in this test, so the till's receipt is left Pending.
        var away = await CreatePrinterAsync("Away", tillHost, createQueue: false);
        // Logging in with the pairing's registration token gives a client acting as that till, so
        // its sales are tied to the till's host.
        var till = _host.Bearer((await _host.LoginAsync(ApiHost.OwnerEmail, ApiHost.OwnerPassword, paired.GetProperty("registrationToken").GetString())).GetProperty("accessToken").GetString()!);
        var stuckUrl = $"/api/pos/tickets/{await SellAsync(till, departmentId, sendToKitchen: false)}/receipts";
        var stuck = (await ApiHost.DataAsync(await _owner.GetAsync(stuckUrl)))[0];
        Assert.Equal("Pending", stuck.GetProperty("deliveryState").GetString());
        // The full printer body is sent again with only isActive changed to false.
        await ApiHost.DataAsync(await _owner.PutAsJsonAsync($"/api/printing/printers/{away.GetProperty("id")}", new
        {
            name = "Away", displayNameAr = "Away", displayNameEn = "Away", printerType = "Receipt", paperWidth = 80, hasCutter = true,
            hasCashDrawer = false, hostId = tillHost, connectionKind = "UsbPort", connectionTarget = "Away", printMode = "Raw", isActive = false,
        }));
        await ApiHost.DataAsync(await _owner.PostAsJsonAsync($"/api/pos/receipts/{stuck.GetProperty("id")}/resolve", new { expectedGeneration = 1, idempotencyKey = "resolve" }));
        // Printed is awaited by re-reading the receipt list, and then exactly one more file must
        // be in Front, taking its count from 3 to 4.
        await WaitForAsync(async () => (await ApiHost.DataAsync(await _owner.GetAsync(stuckUrl)))[0].GetProperty("deliveryState").GetString() == "Printed");
        Assert.Equal(4, Jobs("Front").Count);

        // A print agent's printer has its receipts pushed to the agent as soon as they are issued: at the close and on a reprint.
        var agent = await CreatePrinterAsync("Agent", "agent-1", isDefault: true, createQueue: false);
        var sold = await SellAsync(_owner, departmentId, sendToKitchen: false);
        var copy = await ApiHost.DataAsync(await _owner.PostAsJsonAsync($"/api/pos/tickets/{sold}/reprint", new { }));
        var pushed = await ApiHost.DataAsync(await _owner.GetAsync($"/api/printing/jobs?printerId={agent.GetProperty("id")}"));
        Assert.Equal(["Sent", "Sent"], pushed.GetProperty("items").EnumerateArray().Select(j => j.GetProperty("status").GetString()));

        // A copy of that copy keeps no body, nor does its source: its preview and its resolve are refused, not failed.
        var copyOfCopy = $"/api/pos/receipts/{(await ApiHost.DataAsync(await _owner.PostAsJsonAsync($"/api/pos/tickets/{sold}/reprint", new { issuanceId = copy.GetProperty("issuanceId").GetGuid() }))).GetProperty("issuanceId")}";
        Assert.Equal("RECEIPT_ISSUANCE_NOT_FOUND", await ApiHost.ErrorCodeAsync(await _owner.GetAsync(copyOfCopy + "/preview")));
        Assert.Equal("RECEIPT_ISSUANCE_NOT_FOUND", await ApiHost.ErrorCodeAsync(await _owner.PostAsJsonAsync(copyOfCopy + "/resolve", new { expectedGeneration = 1, idempotencyKey = "copy-of-copy" })));

        // The department's printer gets the kitchen slip of the lines sent.
        var kitchen = await CreatePrinterAsync("Kitchen", "server");
        // Binding Kitchen to the department with alsoKitchenSlip set means the next sale, which is
        // sent to the kitchen before it closes, must write one slip into the Kitchen folder.
        await ApiHost.DataAsync(await _owner.PutAsJsonAsync($"/api/settings/departments/{departmentId}/printer",
            new { printerId = kitchen.GetProperty("id").GetGuid(), alsoKitchenSlip = true }));
        await SellAsync(_owner, departmentId, sendToKitchen: true);
        await WaitForAsync(() => Jobs("Kitchen").Count == 1);

        // A queue that does not exist fails the job; it is retried, then dead.
        var ghost = await CreatePrinterAsync("Ghost", "server", createQueue: false);
        await ApiHost.DataAsync(await _owner.PostAsJsonAsync("/api/printing/templates/test-print",
            new { printerId = ghost.GetProperty("id").GetGuid(), content = Content(new[] { new { id = "t", type = "text", order = 0, config = new { content = "hi" } } }) }));
        // Declared outside the lambda, so that when the wait ends it holds the last listing read,
        // the one whose status was Dead.
        JsonElement job = default;
        await WaitForAsync(async () =>
        {
            var jobs = await ApiHost.DataAsync(await _owner.GetAsync($"/api/printing/jobs?printerId={ghost.GetProperty("id")}"));
            job = jobs.GetProperty("items")[0];
            return job.GetProperty("status").GetString() == "Dead";
        });
        // Once the job is dead, three retries are expected, and the error message must contain the
        // queue name Ghost.
        Assert.Equal(3, job.GetProperty("retryCount").GetInt32());
        Assert.Contains("Ghost", job.GetProperty("errorMessage").GetString());
    }

    [Fact]
    public async Task A_stuck_till_receipt_with_no_printer_left_is_resolved_and_its_job_cleared()
    {
        await OpenShopAsync();
        var departmentId = (await ApiHost.DataAsync(await _owner.GetAsync("/api/settings/departments")))[0].GetProperty("id").GetGuid();
        await ApiHost.DataAsync(await _owner.PostAsJsonAsync("/api/shifts", new { branchId = _branchId, openingBalance = 0 }));
        var paired = await _host.PairTillAsync(_owner);
        var tillHost = paired.GetProperty("terminal").GetProperty("id").GetString()!;
        // As in the sales test, the till's printer has no folder and no host is running for it;
        // here, though, no server printer exists to take the receipt over.
        var away = await CreatePrinterAsync("Away", tillHost, createQueue: false);
        var till = _host.Bearer((await _host.LoginAsync(ApiHost.OwnerEmail, ApiHost.OwnerPassword, paired.GetProperty("registrationToken").GetString())).GetProperty("accessToken").GetString()!);
        var stuck = (await ApiHost.DataAsync(await _owner.GetAsync($"/api/pos/tickets/{await SellAsync(till, departmentId, sendToKitchen: false)}/receipts")))[0];

        // The till's printer is switched off and the shop has no other: a resolve clears the stuck job and the receipt reads Confirmed.
        await ApiHost.DataAsync(await _owner.PutAsJsonAsync($"/api/printing/printers/{away.GetProperty("id")}", new
        {
            name = "Away", displayNameAr = "Away", displayNameEn = "Away", printerType = "Receipt", paperWidth = 80, hasCutter = true,
            hasCashDrawer = false, hostId = tillHost, connectionKind = "UsbPort", connectionTarget = "Away", printMode = "Raw", isActive = false,
        }));
        // Assert.Single also fails the test if the resolve lists more than one job for the
        // receipt.
        var resolved = await ApiHost.DataAsync(await _owner.PostAsJsonAsync($"/api/pos/receipts/{stuck.GetProperty("id")}/resolve", new { expectedGeneration = 1, idempotencyKey = "resolve" }));
        Assert.Equal(("Confirmed", true), (resolved.GetProperty("deliveryState").GetString(),
            Assert.Single(resolved.GetProperty("jobs").EnumerateArray()).GetProperty("superseded").GetBoolean()));
    }

    [Fact]
    public async Task The_host_program_connects_prints_the_tills_receipts_answers_tests_and_stops_when_revoked()
    {
        // Port 0 lets Kestrel take any free port; the address actually bound is read back from
        // IServerAddressesFeature after the start, and the child process connects to it.
        _host.UseKestrel(0);
        _host.StartServer();
        var serverUrl = _host.Services.GetRequiredService<IServer>().Features.Get<IServerAddressesFeature>()!.Addresses.First();
        await OpenShopAsync();

        var paired = await _host.PairTillAsync(_owner);
        var terminalId = paired.GetProperty("terminal").GetProperty("id").GetGuid().ToString();
        var registrationToken = paired.GetProperty("registrationToken").GetString()!;

        // The host program as the till's shell starts it: the handshake line on stdin.
        var hostSpool = Path.Combine(_host.Root, "till-spool");
        // The child's own spool root gets a TillPrinter folder, matching the printer created later
        // with that name as its connection target.
        Directory.CreateDirectory(Path.Combine(hostSpool, "TillPrinter"));
        var start = new ProcessStartInfo("dotnet", [HostProgramPath()])
        {
            RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true,
        };
        // The child reads its spool root from the same variable, pointed here at its own folder,
        // and its XDG data directory is moved under the test root.
        start.Environment[SpoolerVariable] = hostSpool;
        start.Environment["XDG_DATA_HOME"] = Path.Combine(_host.Root, "till-data");
        using var hostProcess = Process.Start(start)!;
        var output = new System.Collections.Concurrent.ConcurrentQueue<string>();
        // Output lines arrive on a background thread, so they go into a concurrent queue that the
        // revocation check scans later.
        hostProcess.OutputDataReceived += (_, e) => { if (e.Data is not null) output.Enqueue(e.Data); };
        hostProcess.BeginOutputReadLine();
        // Standard error is redirected as well, so it is read too, keeping that pipe drained while
        // the child runs.
        hostProcess.BeginErrorReadLine();
        try
        {
            // The handshake is a single JSON line holding the server address, the registration
            // token with a till name, this process's id as the parent, and a shell version.
            await hostProcess.StandardInput.WriteLineAsync(JsonSerializer.Serialize(new
            {
                serverUrl, registration = new { token = registrationToken, name = "Till 1" },
                parentPid = Environment.ProcessId, shellVersion = "1.0.0",
            }));
            await hostProcess.StandardInput.FlushAsync();
            // HostAsync yields null until the host registers, and null is unequal to true, so this
            // waits for the host to appear and to report itself online.
            await WaitForAsync(async () => (await HostAsync(terminalId))?.GetProperty("isOnline").GetBoolean() == true);

            // A sale made at that till prints its receipt on the printer of the till's host.
            var printer = await CreatePrinterAsync("TillPrinter", terminalId, createQueue: false);
            var till = _host.Bearer((await _host.LoginAsync(ApiHost.OwnerEmail, ApiHost.OwnerPassword, registrationToken)).GetProperty("accessToken").GetString()!);
            var departmentId = (await ApiHost.DataAsync(await till.GetAsync("/api/settings/departments")))[0].GetProperty("id").GetGuid();
            await ApiHost.DataAsync(await till.PostAsJsonAsync("/api/shifts", new { branchId = _branchId, openingBalance = 0 }));
            var ticketId = await SellAsync(till, departmentId, sendToKitchen: false);
            // A file in the till's folder, not in the server spool, shows that the receipt was
            // printed through the host program.
            await WaitForAsync(() => Directory.GetFiles(Path.Combine(hostSpool, "TillPrinter")).Length == 1);

            // A device test and a rescan are answered by the host.
            var test = await ApiHost.DataAsync(await _owner.PostAsJsonAsync("/api/devices/test",
                new { deviceId = printer.GetProperty("id").GetGuid(), deviceType = "Printer", action = "TestPrint" }));
            Assert.True(test.GetProperty("success").GetBoolean(), test.ToString());
            // This is checked without waiting, because the test answer has already come back; the
            // test print is the second file after the receipt.
            Assert.Equal(2, Directory.GetFiles(Path.Combine(hostSpool, "TillPrinter")).Length);
            var rescan = await ApiHost.DataAsync(await _owner.PostAsync($"/api/devices/hosts/{terminalId}/rescan", null));
            Assert.Equal(terminalId, rescan.GetProperty("hostId").GetString());
            // The till's host is connected, so a reprint there is not reported queued for an offline host.
            Assert.False((await ApiHost.DataAsync(await till.PostAsJsonAsync($"/api/pos/tickets/{ticketId}/reprint", new { }))).GetProperty("queuedHostOffline").GetBoolean());

            // Revoking the terminal stops the host: it leaves the hub and serves nothing more.
            await ApiHost.DataAsync(await _owner.DeleteAsync($"/api/terminals/{terminalId}"));
            // Waits for the host list to show the host offline, then for the child's stdout to
            // contain the word revoked.
            await WaitForAsync(async () => (await HostAsync(terminalId))?.GetProperty("isOnline").GetBoolean() == false);
            await WaitForAsync(() => output.Any(line => line.Contains("revoked")));
        }
        finally
        {
            // Runs even when an assertion fails, so the child and every process it started end
            // with the test.
            hostProcess.Kill(entireProcessTree: true);
        }
    }

    public void Dispose()
    {
        _host.Dispose();
        // Restores the earlier value, or removes the variable when it was null, so later tests in
        // this process do not see this test's folder.
        Environment.SetEnvironmentVariable(SpoolerVariable, _previousSpooler);
    }

    /// <summary>Owner, a food shop (departments, kitchen slips) set up, signed in again with its branch.</summary>
    private async Task OpenShopAsync()
    {
        var auth = await _host.CreateOwnerAsync();
        // Setup is called with the token from creating the owner; the login that follows supplies
        // the token for _owner and the branchId taken from its user.
        await ApiHost.DataAsync(await _host.Bearer(auth.GetProperty("accessToken").GetString()!).PostAsJsonAsync("/api/settings/setup", new
        {
            businessType = "fnb", businessNameAr = "مطعم", businessNameEn = "Diner",
            seedSampleData = false, telemetryOptIn = false, servingModes = new[] { "takeaway" },
        }));
        var login = await _host.LoginAsync(ApiHost.OwnerEmail, ApiHost.OwnerPassword);
        _owner = _host.Bearer(login.GetProperty("accessToken").GetString()!);
        _branchId = login.GetProperty("user").GetProperty("branchId").GetGuid();
        var category = await ApiHost.DataAsync(await _owner.PostAsJsonAsync("/api/catalog/categories",
            new { nameAr = "مشروبات", nameEn = "Drinks", parentCategoryId = (Guid?)null, sortOrder = 0 }));
        // The one product costs 10 EGP, and SellAsync orders one of it and pays 20.
        var product = await ApiHost.DataAsync(await _owner.PostAsJsonAsync("/api/catalog/products", new
        {
            nameAr = "قهوة", nameEn = "Coffee", productType = 0, price = 10m, currency = "EGP",
            categoryId = category.GetProperty("id").GetGuid(), barcode = "6221234567890", etaItemCode = "",
        }));
        _productId = product.GetProperty("id").GetGuid();
    }

    /// <summary>
    /// The queue name doubles as the printer's name, display names and connection target, so the
    /// target matches the folder name; createQueue false leaves that folder absent.
    /// </summary>
    private async Task<JsonElement> CreatePrinterAsync(string queue, string hostId, bool isDefault = false, bool createQueue = true)
    {
        if (createQueue) Directory.CreateDirectory(Path.Combine(_spool, queue));
        return await ApiHost.DataAsync(await _owner.PostAsJsonAsync("/api/printing/printers", new
        {
            name = queue, displayNameAr = queue, displayNameEn = queue, branchId = _branchId, printerType = "Receipt",
            paperWidth = 80, hasCutter = true, hasCashDrawer = false, hostId, connectionKind = "UsbPort",
            connectionTarget = queue, printMode = "Raw", isDefault,
        }));
    }

    /// <summary>One coffee, paid in cash, closed; optionally sent to the kitchen first.</summary>
    private async Task<Guid> SellAsync(HttpClient client, Guid departmentId, bool sendToKitchen)
    {
        // The ticket opens in the shared branch under the given department, one coffee with no
        // modifiers is added, and the send step runs only when asked.
        var ticket = await ApiHost.DataAsync(await client.PostAsJsonAsync("/api/pos/tickets", new { branchId = _branchId, departmentId }));
        var ticketId = ticket.GetProperty("id").GetGuid();
        await ApiHost.DataAsync(await client.PostAsJsonAsync($"/api/pos/tickets/{ticketId}/orders",
            new { productId = _productId, quantity = 1, modifiers = Array.Empty<object>() }));
        if (sendToKitchen) await ApiHost.DataAsync(await client.PostAsync($"/api/pos/tickets/{ticketId}/send", null));
        // The first payment method in the settings list is used, and its id and name are copied
        // into the payment.
        var cash = (await ApiHost.DataAsync(await client.GetAsync("/api/settings/payment-methods")))[0];
        // A fresh idempotency key on each call keeps every sale's payment distinct from earlier
        // ones.
        await ApiHost.DataAsync(await client.PostAsJsonAsync($"/api/pos/tickets/{ticketId}/payments", new
        {
            paymentMethodId = cash.GetProperty("id").GetString(), paymentMethodName = cash.GetProperty("name").GetString(),
            amount = 20m, currency = "EGP", idempotencyKey = Guid.NewGuid().ToString(),
        }));
        // The close comes last, after the payment, and the returned id lets callers reach the
        // ticket's receipts and reprints.
        await ApiHost.DataAsync(await client.PostAsync($"/api/pos/tickets/{ticketId}/close", null));
        return ticketId;
    }

    private async Task<JsonElement?> HostAsync(string hostId)
    {
        var hosts = await ApiHost.DataAsync(await _owner.GetAsync("/api/devices/hosts"));
        // The cast to JsonElement? makes FirstOrDefault return null when no host matches, rather
        // than a default JsonElement whose GetProperty would throw.
        return hosts.EnumerateArray().Where(h => h.GetProperty("hostId").GetString() == hostId).Cast<JsonElement?>().FirstOrDefault();
    }

    /// <summary>
    /// Lists the files already written into one queue folder under the spool; each finished job
    /// adds one file.
    /// </summary>
    private IReadOnlyList<string> Jobs(string queue) => Directory.GetFiles(Path.Combine(_spool, queue));

    /// <summary>
    /// Wraps the blocks in an object with a single blocks property, the shape that the template
    /// content string is sent in.
    /// </summary>
    private static string Content<T>(IEnumerable<T> blocks) => JsonSerializer.Serialize(new { blocks });

    /// <summary>The built host program (006), next to this test assembly's configuration.</summary>
    private static string HostProgramPath()
    {
        // AppContext.BaseDirectory ends with a separator; trimming it lets Name and Parent start
        // from the output folder itself.
        var testBin = new DirectoryInfo(AppContext.BaseDirectory.TrimEnd(Path.DirectorySeparatorChar));
        // From bin/configuration/framework under the test project folder in tests, five Parent
        // steps go configuration, bin, project, tests, then the repository root.
        var repo = testBin.Parent!.Parent!.Parent!.Parent!.Parent!.FullName;
        // The host program is looked up under 006_Host with the same configuration and framework
        // folder names as this test build.
        return Path.Combine(repo, "006_Host", "bin", testBin.Parent!.Name, testBin.Name, "Alnerio.Host.Exe.dll");
    }

    /// <summary>
    /// The condition is called afresh on every poll, and its result is wrapped in a completed task.
    /// </summary>
    internal static Task WaitForAsync(Func<bool> condition) => WaitForAsync(() => Task.FromResult(condition()));

    internal static async Task WaitForAsync(Func<Task<bool>> condition)
    {
        // Polls every 250 ms for up to 30 s, so about 120 checks; a condition that is already true
        // returns at once without a delay.
        var deadline = DateTime.UtcNow.AddSeconds(30);
        while (!await condition())
        {
            // A timeout fails the test through this assertion, not through a timeout exception.
            Assert.True(DateTime.UtcNow < deadline, "timed out waiting");
            await Task.Delay(250);
        }
    }
}
