/*
 * Runs and supervises one OpenVPN child process per VpnClient, turning its console output into
 * state changes and diagnostic events. ConnectAsync starts openvpn.exe with a named manual-reset
 * event passed to --service, and DisconnectAsync and DisposeAsync signal that event and wait for
 * the process to exit. MonitorAsync drains stdout and stderr until exit, while ReadOutputAsync
 * maps known log lines to Connected or Reconnecting and completes the task WaitForConnectedAsync
 * waits on. A semaphore serializes connect, disconnect and dispose, but the monitor runs outside
 * it, so state is an int swapped with Interlocked.
 */
using System.Diagnostics;

namespace WindowsVpnAddon;

/// <summary>One VPN location supplied by the host application.</summary>
public sealed record VpnLocation(string Id, string DisplayName, string ProfilePath);

/// <summary>Observable connection states.</summary>
public enum VpnState { Disconnected, Connecting, Connected, Reconnecting, Disconnecting, Failed }

/// <summary>
/// Owns a single OpenVPN process for the application. openvpn.exe and its companion files are not bundled.
/// </summary>
public sealed class VpnClient : IAsyncDisposable
{
    private readonly string executable;
    private readonly SemaphoreSlim gate = new(1, 1);
    private Process? process;
    private EventWaitHandle? exitEvent;
    private Task? monitor;
    /// <summary>
    /// Replaced on each ConnectAsync; it completes when the connection line is seen and is
    /// cancelled when the process exits or fails to start, so waiters do not hang past exit.
    /// </summary>
    private TaskCompletionSource connected = NewCompletion();
    /// <summary>
    /// Volatile because the reader tasks check it outside the gate; it tells the monitor whether
    /// the exit was requested (Disconnected) or unexpected (Failed).
    /// </summary>
    private volatile bool stopping;
    private bool disposed;
    /// <summary>
    /// Holds a VpnState as an int so Interlocked.Exchange can swap it atomically.
    /// </summary>
    private int state;

    private static TaskCompletionSource NewCompletion() =>
        new(TaskCreationOptions.RunContinuationsAsynchronously);

    public VpnState State => (VpnState)Volatile.Read(ref state);
    public VpnLocation? Location { get; private set; }
    public event Action<VpnState>? StateChanged;
    public event Action<string>? DiagnosticMessage;

    public VpnClient(string openVpnExe)
    {
        executable = Path.GetFullPath(openVpnExe);
        if (!File.Exists(executable))
            throw new FileNotFoundException("Supply the path to openvpn.exe and keep its companion DLLs alongside it.", executable);
    }

    public async Task ConnectAsync(VpnLocation location, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(location);
        var profile = Path.GetFullPath(location.ProfilePath);
        if (!File.Exists(profile))
            throw new FileNotFoundException("VPN profile not found.", profile);

        await gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            ObjectDisposedException.ThrowIf(disposed, this);
            // A previous process that has already exited is not an error; its monitor is awaited
            // first so its final state change lands before the new Connecting.
            if (process is { HasExited: false })
                throw new InvalidOperationException("Disconnect the current location first.");
            if (monitor is not null) await monitor.ConfigureAwait(false);
            process?.Dispose();
            exitEvent?.Dispose();

            connected = NewCompletion();
            stopping = false;
            Location = location;
            // A new GUID per connection keeps the event name unique; the child is given this name,
            // and signalling the event is how StopCoreAsync asks it to exit.
            var exitEventName = @"Global\WindowsVpnAddon-" + Guid.NewGuid().ToString("N");
            exitEvent = new EventWaitHandle(false, EventResetMode.ManualReset, exitEventName);
            var startInfo = new ProcessStartInfo(executable)
            {
                UseShellExecute = false,
                CreateNoWindow = true,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                RedirectStandardInput = true,
                WorkingDirectory = Path.GetDirectoryName(profile)
            };
            foreach (var argument in new[] {
                "--config", profile, "--service", exitEventName, "0",
                "--script-security", "1", "--auth-nocache", "--auth-retry", "none", "--verb", "3" })
                startInfo.ArgumentList.Add(argument);
            process = new Process { StartInfo = startInfo };
            ChangeState(VpnState.Connecting);
            try
            {
                if (!process.Start()) throw new InvalidOperationException("OpenVPN could not start.");
                // The child gets end-of-input on stdin rather than an open pipe nobody writes to.
                process.StandardInput.Close();
                monitor = MonitorAsync(process);
            }
            catch
            {
                process.Dispose();
                process = null;
                exitEvent.Dispose();
                exitEvent = null;
                connected.TrySetCanceled();
                ChangeState(VpnState.Failed);
                throw;
            }
        }
        finally { gate.Release(); }
    }

    public async Task WaitForConnectedAsync(TimeSpan timeout, CancellationToken cancellationToken = default)
    {
        // Only Disconnected is rejected; after Failed the cancelled completion makes the wait
        // throw at once, and an expired timeout throws TimeoutException.
        if (State == VpnState.Disconnected) throw new InvalidOperationException("Call ConnectAsync first.");
        await connected.Task.WaitAsync(timeout, cancellationToken).ConfigureAwait(false);
    }

    public async Task DisconnectAsync(CancellationToken cancellationToken = default)
    {
        await gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try { await StopCoreAsync(cancellationToken).ConfigureAwait(false); }
        finally { gate.Release(); }
    }

    /// <summary>
    /// Callers hold the gate. With no process it only normalises the state.
    /// </summary>
    private async Task StopCoreAsync(CancellationToken cancellationToken)
    {
        if (process is null)
        {
            if (State != VpnState.Disconnected) ChangeState(VpnState.Disconnected);
            return;
        }
        if (!process.HasExited)
        {
            stopping = true;
            ChangeState(VpnState.Disconnecting);
            exitEvent!.Set();
            // Waits at most 20 seconds; a timeout or cancellation throws before the cleanup below,
            // leaving process and event in place for a later call.
            await process.WaitForExitAsync(cancellationToken).WaitAsync(TimeSpan.FromSeconds(20), cancellationToken).ConfigureAwait(false);
        }
        // The monitor ends only after both streams close and the process exits; since stopping is
        // set it reports Disconnected, so the ChangeState below raises no second event.
        if (monitor is not null) await monitor.ConfigureAwait(false);
        process.Dispose();
        process = null;
        exitEvent?.Dispose();
        exitEvent = null;
        ChangeState(VpnState.Disconnected);
    }

    private async Task MonitorAsync(Process child)
    {
        try
        {
            // Both streams are read concurrently so neither pipe can fill and block the child.
            await Task.WhenAll(
                ReadOutputAsync(child.StandardOutput),
                ReadOutputAsync(child.StandardError),
                child.WaitForExitAsync()).ConfigureAwait(false);
        }
        catch (Exception exception)
        {
            Publish(DiagnosticMessage, "Output monitoring failed: " + exception.Message);
        }
        finally
        {
            connected.TrySetCanceled();
            ChangeState(stopping ? VpnState.Disconnected : VpnState.Failed);
        }
    }

    private async Task ReadOutputAsync(StreamReader reader)
    {
        while (await reader.ReadLineAsync().ConfigureAwait(false) is { } line)
        {
            // Nothing is reported as connected once stopping is set; every line, matched or not,
            // is still forwarded as a diagnostic.
            if (!stopping && line.Contains("Initialization Sequence Completed", StringComparison.Ordinal))
            {
                ChangeState(VpnState.Connected);
                connected.TrySetResult();
            }
            else if (!stopping && line.Contains("Restart pause,", StringComparison.Ordinal))
            {
                ChangeState(VpnState.Reconnecting);
            }
            Publish(DiagnosticMessage, line);
        }
    }

    private void ChangeState(VpnState value)
    {
        // StateChanged fires only when the value differs from the previous one, e.g. Reconnecting
        // then Connected fires, Connected twice fires once.
        if (Interlocked.Exchange(ref state, (int)value) != (int)value) Publish(StateChanged, value);
    }

    private static void Publish<T>(Action<T>? handlers, T value)
    {
        if (handlers is null) return;
        // Each subscriber is called separately with exceptions swallowed, so one failing handler
        // neither skips the others nor breaks the reader loop.
        foreach (Action<T> handler in handlers.GetInvocationList())
            try { handler(value); } catch { }
    }

    public async ValueTask DisposeAsync()
    {
        await gate.WaitAsync().ConfigureAwait(false);
        try
        {
            // If StopCoreAsync throws, disposed stays false and disposal can be retried.
            if (disposed) return;
            await StopCoreAsync(CancellationToken.None).ConfigureAwait(false);
            disposed = true;
        }
        finally { gate.Release(); }
    }
}
