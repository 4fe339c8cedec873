/*
 * Runs device commands on a temp folder. Execute builds a wire HostCommand, maps it, and runs it
 * through a HostCommandRunner over a LocalDeviceHost and PrinterService. That service's queue
 * writes each raw job as a file in the folder spooler, and Printed reads those files back. File
 * saves go to a separate print-output folder. The busy test replaces the runner, so DisposeAsync
 * disposes whichever runner is current before deleting the temp root.
 */
using System.Text;
using Alnerio.Devices.Abstractions;
using Alnerio.Devices.Abstractions.Remote;
using Alnerio.Printing.Transport;
using Microsoft.Extensions.Logging.Abstractions;
using PrintSpooler;

namespace Alnerio.Host.Tests;

/// <summary>
/// Commands as the hub client runs them: wire form -> HostCommandMapper -> HostCommandRunner ->
/// LocalDeviceHost -> PrinterService -> the folder spooler stand-in.
/// </summary>
public sealed class HostCommandTests : IAsyncDisposable
{
    /// <summary>
    /// The queue folder the constructor creates and the default target of commands.
    /// </summary>
    private const string Queue = "Till Printer";
    private readonly string _root = Path.Combine(Path.GetTempPath(), "alnerio-host-tests-" + Guid.NewGuid().ToString("N"));
    private readonly FolderPrintSpooler _spooler;
    private readonly LocalDeviceHost _device;
    /// <summary>
    /// Not readonly because the busy test swaps in a runner built over a slow queue.
    /// </summary>
    private HostCommandRunner _runner;

    public HostCommandTests()
    {
        _spooler = new FolderPrintSpooler(Path.Combine(_root, "spooler"));
        // This folder is what makes Queue exist for the spooler. A target with no folder, such as
        // No Such Printer, gives QueueNotFound in the theory below.
        Directory.CreateDirectory(Path.Combine(_spooler.Root, Queue));
        _device = Device(new FolderPrintQueue(_spooler));
        _runner = new HostCommandRunner(_device, NullLogger<HostCommandRunner>.Instance);
    }

    private string OutputRoot => Path.Combine(_root, "print-output");

    private LocalDeviceHost Device(IPrintQueue queue)
        => new(new PrinterService(NullLogger<PrinterService>.Instance, OutputRoot, queue), NullLogger<LocalDeviceHost>.Instance);

    /// <summary>
    /// Wraps the arguments in a wire HostCommand with fresh ids, a USB-port connection and width
    /// 80. HostCommandMapper turns it into a command before the runner executes it.
    /// </summary>
    private Task<DeviceExecuteResult> Execute(string kind, byte[]? escPos = null, byte[]? png = null,
        bool drawer = false, string target = Queue, string? jobId = null)
        => _runner.ExecuteAsync(HostCommandMapper.ToCommand(new HostCommand(Guid.NewGuid(), kind, Guid.NewGuid(),
            DeviceConnectionKind.UsbPort, target, escPos, png, 80, drawer, jobId)), CancellationToken.None);

    /// <summary>
    /// One byte array per job file the spooler holds for Queue.
    /// </summary>
    private List<byte[]> Printed() => _spooler.Jobs(Queue).Select(File.ReadAllBytes).ToList();

    [Fact]
    public async Task Print_sends_the_job_bytes_then_the_drawer_pulse()
    {
        var receipt = Encoding.ASCII.GetBytes("\u001b@TOTAL 12.50\n");

        var result = await Execute(HostCommandKinds.Print, escPos: receipt, drawer: true);

        Assert.True(result.Success, result.ErrorDetail);
        // The drawer pulse arrives as a second job after the receipt, not appended to it.
        Assert.Equal([receipt, EscPosCommands.OpenCashDrawerPin2], Printed());
    }

    [Fact]
    public async Task The_same_job_id_is_printed_once()
    {
        var receipt = Encoding.ASCII.GetBytes("receipt 42\n");

        var first = await Execute(HostCommandKinds.Print, escPos: receipt, jobId: "job-42");
        var retry = await Execute(HostCommandKinds.Print, escPos: receipt, jobId: "job-42");

        Assert.True(first.Success && retry.Success);
        // The retry with the same job id still reports success but adds no second job.
        Assert.Single(Printed());
        Assert.True(_runner.HasPrinted("job-42"));
    }

    [Fact]
    public async Task FileSave_writes_the_escpos_and_png_files()
    {
        byte[] escPos = [0x1B, 0x40, 0x41], png = [0x89, 0x50, 0x4E, 0x47];

        var result = await Execute(HostCommandKinds.FileSave, escPos: escPos, png: png, target: "Kitchen");

        Assert.True(result.Success, result.ErrorDetail);
        var files = Directory.GetFiles(Path.Combine(OutputRoot, "Kitchen"));
        Assert.Equal(escPos, File.ReadAllBytes(Assert.Single(files, f => f.EndsWith(".escpos.bin"))));
        // A file save to Kitchen writes both formats under print-output/Kitchen, with the width 80
        // in the PNG file name.
        Assert.Equal(png, File.ReadAllBytes(Assert.Single(files, f => f.EndsWith(".80mm.png"))));
    }

    [Fact]
    public async Task DrawerPulse_sends_only_the_pulse()
    {
        var result = await Execute(HostCommandKinds.DrawerPulse);

        Assert.True(result.Success, result.ErrorDetail);
        // With no payload, the pulse is the only job.
        Assert.Equal([EscPosCommands.OpenCashDrawerPin2], Printed());
    }

    [Theory]
    [InlineData("TestPrint", "Raw", Queue, null)]
    [InlineData("TestPrint", "Driver", Queue, null)]
    [InlineData("DrawerPulse", "Raw", Queue, null)]
    [InlineData("TestPrint", "Raw", "No Such Printer", PrintQueueRefusedException.QueueNotFound)]
    [InlineData("Reboot", "Raw", Queue, "UNKNOWN_ACTION")]
    public async Task A_device_test_prints_on_the_queue_or_says_why_not(string action, string mode, string target, string? error)
    {
        var result = await _runner.TestAsync(
            new DeviceTestRequest(Guid.NewGuid(), "Printer", action, DeviceConnectionKind.UsbPort, target, mode),
            CancellationToken.None);

        // A null expected code means success. For an expected error, the test stops after these
        // two checks.
        Assert.Equal(error, result.ErrorCode);
        Assert.Equal(error is null, result.Success);
        if (error is not null) return;
        var job = Assert.Single(Printed());
        // Driver mode prints an image page, recognised by the four PNG signature bytes at the
        // start of the job.
        if (mode == "Driver") Assert.Equal([0x89, 0x50, 0x4E, 0x47], job[..4]); // a PNG page
        else if (action == "DrawerPulse") Assert.Equal(EscPosCommands.OpenCashDrawerPin2, job);
        else Assert.Contains("Device Test Print", Encoding.ASCII.GetString(job));
    }

    [Fact]
    public async Task Enumerate_lists_what_discovery_finds()
    {
        // Adds a second queue, Kitchen. Off Windows, discovery lists it ahead of Till Printer,
        // both as printers on a USB port.
        Directory.CreateDirectory(Path.Combine(_spooler.Root, "Kitchen"));
        var previous = Environment.GetEnvironmentVariable(FolderPrintSpooler.RootVariable);
        // The variable is process-wide, so it is set only around the call and restored in finally.
        Environment.SetEnvironmentVariable(FolderPrintSpooler.RootVariable, _spooler.Root);
        IReadOnlyList<DiscoveredDevice> found;
        try { found = await _device.EnumerateAsync(CancellationToken.None); }
        finally { Environment.SetEnvironmentVariable(FolderPrintSpooler.RootVariable, previous); }

        // The discoverer reads the Windows spooler; elsewhere the queues of the folder spooler stand-in.
        if (OperatingSystem.IsWindows())
            Assert.Equal(Alnerio.Printing.Transport.Discovery.WindowsDeviceDiscoverer.Enumerate().Select(d => d.ConnectionTarget),
                found.Select(d => d.ConnectionTarget));
        else
            Assert.Equal([("Printer", DeviceConnectionKind.UsbPort, "Kitchen"), ("Printer", DeviceConnectionKind.UsbPort, Queue)],
                found.Select(d => (d.ProbedKind, d.Connection, d.ConnectionTarget)));
    }

    [Fact]
    public async Task A_command_queued_too_long_is_refused_as_busy()
    {
        // Each raw write waits on Release, so the first job holds the runner while the second
        // waits behind it.
        var slow = new SlowQueue(new FolderPrintQueue(_spooler));
        await _runner.DisposeAsync();
        // The old runner is disposed before being replaced by one whose StaleAfter is 200 ms.
        _runner = new HostCommandRunner(Device(slow), NullLogger<HostCommandRunner>.Instance,
            new HostCommandRunnerOptions { StaleAfter = TimeSpan.FromMilliseconds(200) });

        var first = Execute(HostCommandKinds.Print, escPos: [1], jobId: "first");
        var queued = Execute(HostCommandKinds.Print, escPos: [2], jobId: "queued");
        // Waiting 500 ms keeps the second command queued past StaleAfter before the first is
        // released, so it is answered HostBusy instead of printed.
        await Task.Delay(500);
        slow.Release.Set();

        Assert.True((await first).Success);
        Assert.Equal(DeviceHostResultCodes.HostBusy, (await queued).ErrorCode);
        // Only the first job's single byte reached the spooler.
        Assert.Equal([[(byte)1]], Printed());
    }

    /// <summary>A printer that holds its first job until released.</summary>
    private sealed class SlowQueue(IPrintQueue inner) : IPrintQueue
    {
        /// <summary>
        /// A manual-reset event stays open once set, so every later write passes without waiting.
        /// </summary>
        public ManualResetEventSlim Release { get; } = new();

        public void WriteRaw(string queueName, string documentName, byte[] bytes)
        {
            // Waits at most ten seconds; after that the write goes through even if Release was
            // never set.
            Release.Wait(TimeSpan.FromSeconds(10));
            inner.WriteRaw(queueName, documentName, bytes);
        }

        public void PrintImage(string queueName, string documentName, byte[] png, int widthMm)
            => inner.PrintImage(queueName, documentName, png, widthMm);
    }

    public async ValueTask DisposeAsync()
    {
        await _runner.DisposeAsync();
        Directory.Delete(_root, true);
    }
}
