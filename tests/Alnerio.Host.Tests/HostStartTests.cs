/*
 * Runs the host program in-process, feeding the handshake JSON through a reader in place of stdin,
 * and checks its exit codes. While a first host runs, a second start with the same handshake
 * returns 3, and the first returns 0 once the parent process named in the handshake is killed. The
 * theory covers bad starts: the service flag, unparsable JSON, an empty registration token, and
 * stdin that stays silent past the timeout.
 */
using System.Diagnostics;
using System.IO.Pipes;

namespace Alnerio.Host.Tests;

public class HostStartTests
{
    private static string Handshake(string token, int parentPid)
        => $$"""{"serverUrl":"http://127.0.0.1:9","registration":{"token":"{{token}}","name":"Till 1"},"parentPid":{{parentPid}},"shellVersion":"1.0.0"}""";

    [Fact]
    public async Task Valid_handshake_starts_the_host_a_second_host_exits_3_and_the_parent_exit_stops_it()
    {
        var token = "test-" + Guid.NewGuid().ToString("N");
        // A child process whose pid goes into the handshake as parentPid; killing it later must
        // make the first host exit.
        using var parent = Process.Start("sleep", "60");

        var host = HostProgram.RunAsync([], new StringReader(Handshake(token, parent.Id)));

        // The first host holds the terminal's lock for as long as it runs.
        var second = 0;
        // The first host may not hold the lock yet, so a second start is tried up to 50 times, 100
        // ms apart, until one returns 3.
        for (var i = 0; i < 50 && second != 3; i++)
        {
            await Task.Delay(100);
            second = await HostProgram.RunAsync([], new StringReader(Handshake(token, parent.Id)));
        }
        Assert.Equal(3, second);
        Assert.False(host.IsCompleted);

        parent.Kill();
        Assert.Equal(0, await host.WaitAsync(TimeSpan.FromSeconds(15)));
    }

    [Theory]
    [InlineData("--service", "{}", 4)]
    [InlineData(null, "not json", 2)]
    [InlineData(null, """{"serverUrl":"http://127.0.0.1:9","registration":{"token":""},"parentPid":1}""", 2)]
    [InlineData(null, null, 2)] // nothing on stdin within the timeout
    public async Task A_bad_start_exits_with_its_code(string? arg, string? line, int expected)
    {
        // Nothing ever writes to this pipe, so a StreamReader over it blocks; that is how the
        // null-line case reaches the 300 ms timeout.
        using var silent = new AnonymousPipeServerStream(PipeDirection.In);
        using var stdin = line is null ? new StreamReader(silent) : (TextReader)new StringReader(line);

        var code = await HostProgram.RunAsync(arg is null ? [] : [arg], stdin, TimeSpan.FromMilliseconds(300));
        // Ends the read left pending by the timeout.
        silent.DisposeLocalCopyOfClientHandle();

        Assert.Equal(expected, code);
    }
}
