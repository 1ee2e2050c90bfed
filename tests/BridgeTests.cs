/*
 * Runs VpnBridge.exe as a child process and checks its line protocol: each command is one JSON
 * object written to standard input, and each reply is one JSON object on standard output with a
 * "type" and usually a "state". Bridge starts the process when it is constructed, Send writes
 * commands, and Expect reads replies in order, skipping any that do not match. Dispose kills a
 * process that is still running. Tests that must reach Connected open a loopback TcpListener on
 * port 0 so the profile's remote line points at a real, free port.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Text.Json;
using Xunit;

namespace WindowsVpnAddon.Tests;

public class BridgeTests
{
    [Fact]
    public async Task Idle_commands_and_bad_input_are_answered_until_shutdown()
    {
        // The bridge sends "ready" before any command, and this reply must be read first so later
        // Expect calls see the replies to commands.
        using var bridge = new Bridge();
        await bridge.Expect("ready", "Disconnected");
        await bridge.Send(new { action = "status" });
        await bridge.Expect("state", "Disconnected");
        // Disconnecting while idle is answered with a plain state reply, not an error.
        await bridge.Send(new { action = "disconnect" });
        await bridge.Expect("state", "Disconnected");
        await bridge.Send(new { action = "fly" });
        Assert.Equal("Unknown VPN bridge command.", await bridge.ExpectError());
        // Raw text bypasses Send, so the line is not JSON; the bridge answers with a generic error
        // and keeps reading, as the later replies show.
        await bridge.Process.StandardInput.WriteLineAsync("not json");
        Assert.Equal("The VPN operation failed.", await bridge.ExpectError());
        // An empty enginePath is rejected before any file is looked for.
        await bridge.Send(new { action = "connect", enginePath = "", profilePath = "p.ovpn", locationId = "de" });
        Assert.Equal("Choose an OpenVPN executable and import a VPN profile first.", await bridge.ExpectError());
        await bridge.Send(new { action = "connect", enginePath = "missing.exe", profilePath = "p.ovpn", locationId = "de" });
        // StartsWith is used because the message may carry more text after this sentence.
        Assert.StartsWith("The OpenVPN executable or selected profile could not be found.", await bridge.ExpectError());
        await bridge.Send(new { action = "shutdown" });
        await bridge.Expect("stopped", "Disconnected");
        // Shutdown produces a "stopped" reply and then a normal exit with code 0.
        Assert.Equal(0, await bridge.ExitCode());
    }

    [Fact]
    public async Task End_of_input_stops_the_tunnel_and_exits_with_0()
    {
        // Port 0 lets the OS pick a free port, and a listening socket lets the TCP connect
        // complete without any accept call.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        using var bridge = new Bridge();
        await bridge.Send(Bridge.Connect(Support.Write($"remote 127.0.0.1 {((IPEndPoint)listener.LocalEndpoint).Port}")));
        await bridge.Expect("state", "Connected");
        // Closing stdin signals end of input, and the bridge must take the tunnel down before it
        // exits.
        bridge.Process.StandardInput.Close();
        await bridge.Expect("state", "Disconnecting");
        await bridge.Expect("state", "Disconnected");
        Assert.Equal(0, await bridge.ExitCode());
        listener.Stop();
    }

    [Fact]
    public async Task Connects_reports_status_refuses_a_second_connect_and_disconnects()
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        using var bridge = new Bridge();
        var connect = Bridge.Connect(Support.Write($"remote 127.0.0.1 {((IPEndPoint)listener.LocalEndpoint).Port}"));
        await bridge.Send(connect);
        // Because Expect skips lines that do not match, these three calls check only that the
        // replies arrive in this order.
        await bridge.Expect("state", "Connecting");
        await bridge.Expect("accepted", "Connecting");
        await bridge.Expect("state", "Connected");
        await bridge.Send(new { action = "status" });
        // The reported location is the locationName sent by Connect, not the locationId "de".
        Assert.Equal("Germany", (await bridge.Expect("state", "Connected")).GetProperty("location").GetString());
        await bridge.Send(connect);
        Assert.Equal("Disconnect the current VPN location before connecting to another one.", await bridge.ExpectError());
        await bridge.Send(new { action = "disconnect" });
        await bridge.Expect("state", "Disconnecting");
        await bridge.Expect("state", "Disconnected");
        listener.Stop();
    }

    [Fact]
    public async Task A_profile_without_remote_fails_with_an_error()
    {
        using var bridge = new Bridge();
        // A profile holding only "verb 3" has no remote line, so the connect must end in Failed.
        await bridge.Send(Bridge.Connect(Support.Write("verb 3")));
        await bridge.Expect("state", "Failed");
        Assert.StartsWith("OpenVPN did not report a successful connection.", await bridge.ExpectError());
    }

    /// <summary>The bridge exe run as a child process, fed one JSON object a line.</summary>
    sealed class Bridge : IDisposable
    {
        /// <summary>
        /// The process starts as soon as the Bridge is constructed. The executable is taken from
        /// the test output directory, and stderr is not redirected.
        /// </summary>
        public readonly Process Process = Process.Start(new ProcessStartInfo(Path.Combine(AppContext.BaseDirectory, "VpnBridge.exe"))
        {
            RedirectStandardInput = true,
            RedirectStandardOutput = true
        })!;

        /// <summary>
        /// Every connect uses the same engine path and the fixed location de/Germany, and only the
        /// profile changes.
        /// </summary>
        public static object Connect(string profilePath) => new
        {
            action = "connect",
            enginePath = Support.OpenVpn,
            profilePath,
            locationId = "de",
            locationName = "Germany"
        };

        public Task Send(object command) => Process.StandardInput.WriteLineAsync(JsonSerializer.Serialize(command));

        /// <summary>Skips lines until one of this type (and state, where given) comes.</summary>
        public async Task<JsonElement> Expect(string type, string? state = null)
        {
            // Each read waits at most 30 s, so a silent bridge fails the test with a
            // TimeoutException instead of hanging it.
            while (true)
            {
                var line = await Process.StandardOutput.ReadLineAsync().WaitAsync(TimeSpan.FromSeconds(30));
                // A null line means standard output ended before a matching reply came.
                Assert.NotNull(line);
                var reply = JsonDocument.Parse(line).RootElement;
                // "state" is read only when a state was asked for, and GetProperty throws if the
                // property is missing.
                if (reply.GetProperty("type").GetString() == type
                    && (state is null || reply.GetProperty("state").GetString() == state))
                    return reply;
            }
        }

        public async Task<string?> ExpectError() => (await Expect("error")).GetProperty("message").GetString();

        public async Task<int> ExitCode()
        {
            // Waits at most 30 s for the exit, then reads the code.
            await Process.WaitForExitAsync().WaitAsync(TimeSpan.FromSeconds(30));
            return Process.ExitCode;
        }

        public void Dispose()
        {
            // Kills the process when a test ends early, for example after a failed assertion, so
            // no process outlives the test.
            if (!Process.HasExited) Process.Kill();
            Process.Dispose();
        }
    }
}
