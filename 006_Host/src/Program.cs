/*
 * Sets up console logging, runs the print host on standard input, and returns its exit code; an
 * unhandled exception is logged as fatal and returns 1.
 */
using Alnerio.Host;
using Serilog;

Log.Logger = new LoggerConfiguration()
    .MinimumLevel.Information()
    .MinimumLevel.Override("Microsoft", Serilog.Events.LogEventLevel.Warning)
    .WriteTo.Console(
        outputTemplate: "[{Timestamp:HH:mm:ss} {Level:u3}] {Message:lj}{NewLine}{Exception}")
    .CreateLogger();

try
{
    return await HostProgram.RunAsync(args, Console.In);
}
catch (Exception ex)
{
    Log.Fatal(ex, "Print host terminated unexpectedly");
    return 1;
}
finally
{
    // Flushed in finally so a fatal entry reaches the console before the process exits.
    await Log.CloseAndFlushAsync();
}
