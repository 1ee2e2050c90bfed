/*
 * Tests VpnClient directly, with helpers in Support. OpenVpn is the executable next to the test
 * assembly, Write creates a unique temporary .ovpn profile, and Until polls a condition. Events
 * are collected in concurrent queues so handlers raised from any thread can add to them safely.
 * The state lists are then compared against an exact expected sequence.
 */
using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;
using Xunit;

namespace WindowsVpnAddon.Tests;

/// <summary>The stand-in's path, profiles written for a test, and a wait for the client's events.</summary>
static class Support
{
    public static readonly string OpenVpn = Path.Combine(AppContext.BaseDirectory, "openvpn.exe");

    public static string Write(string text)
    {
        // A GUID in "N" format makes each file name unique; the files are never deleted.
        var path = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N") + ".ovpn");
        File.WriteAllText(path, text + Environment.NewLine);
        return path;
    }

    public static async Task Until(Func<bool> condition)
    {
        // The condition is checked before each 100 ms delay, so a true condition returns at once;
        // the check fails after about 300 waits.
        for (var waited = 0; !condition(); waited += 100)
        {
            Assert.True(waited < 30_000, "Timed out waiting for the client.");
            await Task.Delay(100);
        }
    }
}

public class VpnClientTests
{
    [Fact]
    public async Task Reconnects_when_the_server_closes_the_connection()
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        var states = new ConcurrentQueue<VpnState>();
        var lines = new ConcurrentQueue<string>();
        await using var client = new VpnClient(Support.OpenVpn);
        client.StateChanged += states.Enqueue;
        client.DiagnosticMessage += lines.Enqueue;
        var location = new VpnLocation("de", "Germany", Support.Write($"remote 127.0.0.1 {port}"));

        await client.ConnectAsync(location);
        await client.WaitForConnectedAsync(TimeSpan.FromSeconds(30));
        Assert.Same(location, client.Location);
        (await listener.AcceptTcpClientAsync()).Dispose();
        // Four states means Connecting, Connected, Reconnecting and Connected have all been
        // raised.
        await Support.Until(() => states.Count == 4);
        await client.DisconnectAsync();
        listener.Stop();

        Assert.Equal([VpnState.Connecting, VpnState.Connected, VpnState.Reconnecting, VpnState.Connected,
            VpnState.Disconnecting, VpnState.Disconnected], states);
        Assert.Contains($"Attempting to establish TCP connection with 127.0.0.1:{port}", lines);
    }

    [Fact]
    public async Task Failed_starts_timeouts_and_disposal_are_reported()
    {
        var lines = new ConcurrentQueue<string>();
        var client = new VpnClient(Support.OpenVpn);
        client.DiagnosticMessage += lines.Enqueue;
        var missing = new VpnLocation("de", "Germany", Path.Combine(Path.GetTempPath(), "missing.ovpn"));
        // A missing profile makes ConnectAsync itself throw, before any process is started.
        await Assert.ThrowsAsync<FileNotFoundException>(() => client.ConnectAsync(missing));

        // OpenVPN exits at once: the wait is cancelled, and its stderr line reaches DiagnosticMessage.
        await client.ConnectAsync(new VpnLocation("de", "Germany", Support.Write("verb 3")));
        // ThrowsAnyAsync also accepts derived types such as TaskCanceledException.
        await Assert.ThrowsAnyAsync<OperationCanceledException>(() => client.WaitForConnectedAsync(TimeSpan.FromSeconds(30)));
        await Support.Until(() => client.State == VpnState.Failed);
        Assert.Contains(lines, line => line.StartsWith("Options error"));

        // Nobody listens on the remote: the wait times out while OpenVPN keeps retrying.
        var unused = new TcpListener(IPAddress.Loopback, 0);
        // Starting and then stopping the listener yields a port number that nothing is listening
        // on.
        unused.Start();
        var port = ((IPEndPoint)unused.LocalEndpoint).Port;
        unused.Stop();
        var location = new VpnLocation("fr", "France", Support.Write($"remote 127.0.0.1 {port}"));
        await client.ConnectAsync(location);
        // A timeout is reported as a TimeoutException, which is distinct from the cancellation
        // above.
        await Assert.ThrowsAsync<TimeoutException>(() => client.WaitForConnectedAsync(TimeSpan.FromSeconds(2)));
        // ConnectAsync is refused while the earlier attempt is still active.
        await Assert.ThrowsAsync<InvalidOperationException>(() => client.ConnectAsync(location));

        // The client is not held in a using block, so disposal and the behaviour after it are
        // tested explicitly here.
        await client.DisposeAsync();
        Assert.Equal(VpnState.Disconnected, client.State);
        await Assert.ThrowsAsync<ObjectDisposedException>(() => client.ConnectAsync(location));
    }
}
