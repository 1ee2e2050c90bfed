// A plain stand-in for openvpn.exe, not OpenVPN: it builds no tunnel. It takes the arguments that
// VpnClient passes, reads the profile's `remote HOST [PORT]` line, holds a plain TCP connection to
// that remote, prints the lines that VpnClient watches for, and exits when the event named by
// --service is set.
using System.Net.Sockets;

[assembly: System.Runtime.Versioning.SupportedOSPlatform("windows")]

string? config = null, service = null;
for (var i = 0; i + 1 < args.Length; i++)
{
    if (args[i] == "--config") config = args[++i];
    else if (args[i] == "--service") service = args[++i];
}

var remote = (config is null ? [] : File.ReadAllLines(config))
    .Select(line => line.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries))
    .FirstOrDefault(words => words.Length >= 2 && words[0] == "remote");
if (remote is null)
{
    Console.Error.WriteLine("Options error: the profile has no remote (remote HOST [PORT])");
    return 1;
}
var host = remote[1];
var port = remote.Length > 2 ? int.Parse(remote[2]) : 1194;

var exitEvent = service is null ? new EventWaitHandle(false, EventResetMode.ManualReset) : EventWaitHandle.OpenExisting(service);
_ = Task.Run(() =>
{
    exitEvent.WaitOne();
    Console.WriteLine("Exit event signalled, process exiting");
    Environment.Exit(0);
});

while (true)
{
    Console.WriteLine($"Attempting to establish TCP connection with {host}:{port}");
    try
    {
        using var client = new TcpClient();
        await client.ConnectAsync(host, port);
        Console.WriteLine($"TCP connection established with {client.Client.RemoteEndPoint}");
        Console.WriteLine("Initialization Sequence Completed");
        // A read of 0 bytes means that the server closed the connection.
        while (await client.GetStream().ReadAsync(new byte[256]) > 0) { }
        Console.WriteLine("Connection closed by the remote");
    }
    catch (Exception exception) when (exception is SocketException or IOException)
    {
        Console.WriteLine($"TCP connection with {host}:{port} failed: {exception.Message}");
    }
    Console.WriteLine("Restart pause, 1 second(s)");
    await Task.Delay(TimeSpan.FromSeconds(1));
}
