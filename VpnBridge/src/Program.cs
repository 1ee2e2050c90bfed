/*
 * Runs a line-oriented JSON bridge over standard input and output that drives one VpnClient at a
 * time. Main reads one command object per line and dispatches on its action field to connect,
 * disconnect, report status or shut down, awaiting each command before reading the next. Every
 * reply and every client state change is written back as one serialised JSON line through
 * EmitAsync. The client slot is shared between the command loop, StateChanged callbacks and a
 * background connection watcher, and ClientGate guards reading and swapping it.
 */
using System;
using System.IO;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using WindowsVpnAddon;

static class Program
{
    /// <summary>
    /// Most recent client. It stays here after a disconnect or failure and is disposed only when
    /// the next connect replaces it.
    /// </summary>
    static VpnClient? client;
    /// <summary>
    /// Set only after a shutdown disconnect succeeds. Setting it ends the read loop and skips the
    /// final disconnect in Main.
    /// </summary>
    static volatile bool shuttingDown;
    /// <summary>
    /// Serialises writes so that lines from StateChanged callbacks and the background watcher
    /// cannot interleave with command replies.
    /// </summary>
    static readonly SemaphoreSlim OutputGate = new SemaphoreSlim(1, 1);
    static readonly object ClientGate = new object();
    static string currentLocation = "";

    static async Task<int> Main()
    {
        await EmitAsync(new { type = "ready", state = "Disconnected", message = "VPN bridge ready." });
        while (!shuttingDown)
        {
            string? line;
            try { line = await Console.In.ReadLineAsync(); }
            catch { break; }
            // Null means standard input closed. That ends the loop like a shutdown but emits no
            // stopped message.
            if (line is null) break;
            if (string.IsNullOrWhiteSpace(line)) continue;
            try
            {
                using var document = JsonDocument.Parse(line);
                var root = document.RootElement;
                var action = ReadString(root, "action");
                switch (action)
                {
                    case "connect":
                        await StartConnectAsync(ReadString(root, "enginePath"), ReadString(root, "profilePath"), ReadString(root, "locationId"), ReadString(root, "locationName"));
                        break;
                    case "disconnect":
                        await DisconnectAsync();
                        break;
                    case "status":
                        await EmitCurrentStateAsync();
                        break;
                    case "shutdown":
                        // The flag is set only after the disconnect succeeds, so a failed
                        // disconnect keeps the bridge reading commands and Disconnect can be
                        // retried.
                        try { await DisconnectAsync(); shuttingDown = true; await EmitAsync(new { type = "stopped", state = "Disconnected", message = "VPN bridge stopped." }); }
                        catch (Exception ex) { await EmitAsync(new { type = "error", message = FriendlyError(ex, "The VPN did not disconnect cleanly. Keep Torbedor open and retry Disconnect.") }); }
                        break;
                    default:
                        await EmitAsync(new { type = "error", message = "Unknown VPN bridge command." });
                        break;
                }
            }
            catch (Exception ex)
            {
                // Any exception from a command, including a malformed line or a rejected connect,
                // becomes an error message and the loop keeps reading.
                await EmitAsync(new { type = "error", message = FriendlyError(ex, "The VPN operation failed.") });
            }
        }
        // End of input or a failed read leaves the loop without shutdown, so the tunnel stops here.
        if (!shuttingDown) await DisconnectAsync();
        return 0;
    }

    static async Task StartConnectAsync(string enginePath, string profilePath, string locationId, string locationName)
    {
        // The location name is not required, so an empty name gives messages such as "Connecting
        // to …".
        if (string.IsNullOrWhiteSpace(enginePath) || string.IsNullOrWhiteSpace(profilePath) || string.IsNullOrWhiteSpace(locationId))
            throw new ArgumentException("Choose an OpenVPN executable and import a VPN profile first.");
        VpnClient? previous;
        lock (ClientGate)
        {
            previous = client;
            // A client in any other state, for example Connected or Connecting, blocks the new
            // connect. Disconnected or Failed clients are replaced.
            if (previous is not null && previous.State is not (VpnState.Disconnected or VpnState.Failed))
                throw new InvalidOperationException("Disconnect the current VPN location before connecting to another one.");
        }
        // Disposal is awaited, so it runs outside the lock.
        if (previous is not null) await previous.DisposeAsync();
        var next = new VpnClient(enginePath);
        lock (ClientGate) { client = next; currentLocation = locationName; }
        // The handler captures locationName, so its messages keep this client's location even
        // after currentLocation changes. The emit is fire-and-forget.
        next.StateChanged += state => _ = EmitAsync(new { type = "state", state = state.ToString(), location = locationName, message = StateMessage(state, locationName) });
        try
        {
            await next.ConnectAsync(new VpnLocation(locationId, locationName, profilePath));
            await EmitAsync(new { type = "accepted", state = next.State.ToString(), location = locationName, message = "OpenVPN started. Waiting for the tunnel to initialise…" });
            // Confirmation is awaited in the background for up to 60 seconds, so the command loop
            // stays free to answer status or disconnect meanwhile.
            _ = Task.Run(async () =>
            {
                try
                {
                    await next.WaitForConnectedAsync(TimeSpan.FromSeconds(60));
                }
                catch (Exception ex)
                {
                    // A client that is already Connected, Disconnecting or Disconnected is left
                    // alone, and nothing is emitted.
                    if (next.State is VpnState.Connecting or VpnState.Reconnecting or VpnState.Failed)
                    {
                        var failure = FriendlyError(ex, "OpenVPN did not report a successful connection. Check the profile, credentials, driver and permissions.");
                        try
                        {
                            await next.DisconnectAsync();
                        }
                        catch (Exception disconnectEx)
                        {
                            failure += " Disconnect was not confirmed: " + FriendlyError(disconnectEx, "retry Disconnect before closing Torbedor");
                        }
                        await EmitAsync(new { type = "error", state = "Failed", message = failure });
                    }
                }
            });
        }
        catch
        {
            // The slot is cleared only if it still holds this client. The client is then disposed,
            // and the exception is rethrown for Main to report.
            lock (ClientGate)
            {
                if (ReferenceEquals(client, next)) client = null;
            }
            try { await next.DisposeAsync(); } catch { /* best effort cleanup after a failed connect */ }
            throw;
        }
    }

    static async Task DisconnectAsync()
    {
        VpnClient? active;
        lock (ClientGate) active = client;
        // Without a client the caller still gets a Disconnected reply.
        if (active is null) { await EmitAsync(new { type = "state", state = "Disconnected", location = currentLocation, message = "VPN disconnected." }); return; }
        await active.DisconnectAsync();
        // Reports the state the client actually reached after DisconnectAsync rather than assuming
        // Disconnected.
        await EmitAsync(new { type = "state", state = active.State.ToString(), location = currentLocation, message = StateMessage(active.State, currentLocation) });
    }

    static async Task EmitCurrentStateAsync()
    {
        VpnClient? active;
        lock (ClientGate) active = client;
        // Before any connect, the status reply is Disconnected.
        var state = active?.State ?? VpnState.Disconnected;
        await EmitAsync(new { type = "state", state = state.ToString(), location = currentLocation, message = StateMessage(state, currentLocation) });
    }

    static string ReadString(JsonElement root, string property)
    {
        // Missing, null and non-string values all read as "". For example, {"action":5} falls
        // through to the unknown-command reply.
        return root.TryGetProperty(property, out var value) && value.ValueKind == JsonValueKind.String ? value.GetString() ?? "" : "";
    }

    static string StateMessage(VpnState state, string location)
    {
        return state switch
        {
            VpnState.Disconnected => "VPN disconnected.",
            VpnState.Connecting => "Connecting to " + location + "…",
            VpnState.Connected => "Connected to " + location + ". OpenVPN reported that the tunnel initialised.",
            VpnState.Reconnecting => "Reconnecting to " + location + "…",
            VpnState.Disconnecting => "Disconnecting VPN…",
            VpnState.Failed => "VPN connection failed. Check the profile, runtime, credentials, driver and Windows permissions.",
            _ => "VPN status is unavailable."
        };
    }

    /// <summary>
    /// Checks exception types in order, and the first match wins. For example, a TimeoutException
    /// yields the timed-out text whatever its own message says.
    /// </summary>
    static string FriendlyError(Exception ex, string fallback)
    {
        if (ex is FileNotFoundException) return "The OpenVPN executable or selected profile could not be found. Check the paths in VPN settings.";
        if (ex is UnauthorizedAccessException) return "Windows denied permission to start or configure the VPN. Use a trusted profile and ensure the required VPN driver and privileges are installed.";
        if (ex is TimeoutException) return "Timed out waiting for OpenVPN to confirm the connection. Verify the server, credentials and network access.";
        // InvalidOperationException and ArgumentException messages raised here are already written
        // for the user, so they pass through unchanged.
        if (ex is InvalidOperationException or ArgumentException && !string.IsNullOrWhiteSpace(ex.Message)) return ex.Message;
        // Every other type, and InvalidOperationException or ArgumentException with a blank
        // message, gets the caller's fallback.
        return fallback;
    }

    static async Task EmitAsync(object message)
    {
        await OutputGate.WaitAsync();
        try
        {
            // Writes exactly one JSON object per line and flushes it at once, so the reading
            // process sees each message without waiting on buffering.
            await Console.Out.WriteLineAsync(JsonSerializer.Serialize(message));
            await Console.Out.FlushAsync();
        }
        finally { OutputGate.Release(); }
    }
}
