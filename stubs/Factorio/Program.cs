// Stand-in for the Factorio headless server, a game's server that is not rebuilt. It answers the flags that the
// module passes and prints the log lines that the module reads: --create writes a save and exits; --start-server
// loads one, listens for RCON (Source protocol) and for players, who are UDP datagrams on the --bind port:
// "join NAME", "chat NAME text", "leave NAME". Commands come from stdin or RCON: /quit, or chat from <server>.
using System.Diagnostics;
using System.IO.Compression;
using System.Net;
using System.Net.Sockets;
using System.Text;

var clock = Stopwatch.StartNew();
var flags = new Dictionary<string, string>();
for (int i = 0; i + 1 < args.Length; i += 2)
{
    flags[args[i]] = args[i + 1];
}

void Info(string text) => Console.WriteLine($"{clock.Elapsed.TotalSeconds,8:F3} Info Server.cpp:1: {text}");
void Stamped(string text) => Console.WriteLine($"{DateTime.Now:yyyy-MM-dd HH:mm:ss} {text}");

if (flags.TryGetValue("--create", out var newSave))
{
    Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(newSave)));
    using (var zip = ZipFile.Open(newSave, ZipArchiveMode.Create))
    {
        using var level = new StreamWriter(zip.CreateEntry("level.dat").Open());
        level.Write($"Map created {DateTime.UtcNow:O}");
    }
    Info($"Saving finished: {newSave}");
    return 0;
}

if (!flags.TryGetValue("--start-server", out var save))
{
    save = flags["--start-server-load-latest"];
    save = new DirectoryInfo(Path.GetDirectoryName(Path.GetFullPath(save))).EnumerateFiles("*.zip").OrderBy(f => f.LastWriteTimeUtc).Last().FullName;
}
Info($"Loading map {save}");
Info("updateTick(0) changing state from(CreatingGame) to(InGame)");

var bind = IPEndPoint.Parse(flags["--bind"]);
var rcon = new TcpListener(bind.Address, int.Parse(flags["--rcon-port"]));
rcon.Start();
Info($"Starting RCON interface at IP ADDR:({{{rcon.LocalEndpoint}}})");

// Runs a command and returns its reply; null for /quit, which the caller answers before it calls Quit.
string Command(string line)
{
    if (line == "/quit")
    {
        return null;
    }
    var reply = line.StartsWith('/') ? $"Unknown command \"{line.TrimStart('/')}\"." : $"[CHAT] <server>: {line}";
    Stamped(reply);
    return reply;
}

void Quit()
{
    Info("updateTick(1) changing state from(Disconnected) to(Closed)");
    Environment.Exit(0);
}

_ = Task.Run(async () =>
{
    using var players = new UdpClient(bind);
    while (true)
    {
        var datagram = await players.ReceiveAsync();
        var words = Encoding.UTF8.GetString(datagram.Buffer).Trim().Split(' ', 3);
        switch (words[0])
        {
            case "join":
                Info($"Replying to connectionRequest for address(IP ADDR:({{{datagram.RemoteEndPoint}}})).");
                Stamped($"[JOIN] {words[1]} joined the game");
                break;
            case "chat":
                Stamped($"[CHAT] {words[1]}: {words[2]}");
                break;
            case "leave":
                Stamped($"[LEAVE] {words[1]} left the game");
                break;
        }
    }
});

_ = Task.Run(async () =>
{
    while (true)
    {
        var client = await rcon.AcceptTcpClientAsync();
        _ = Task.Run(() => ServeRcon(client));
    }
});

void ServeRcon(TcpClient client)
{
    using var stream = client.GetStream();
    using var reader = new BinaryReader(stream);
    using var writer = new BinaryWriter(stream);
    void Send(int id, int type, string body)
    {
        var bytes = Encoding.UTF8.GetBytes(body);
        writer.Write(bytes.Length + 10);
        writer.Write(id);
        writer.Write(type);
        writer.Write(bytes);
        writer.Write((short)0);
        writer.Flush();
    }

    var authenticated = false;
    try
    {
        while (true)
        {
            var size = reader.ReadInt32();
            var id = reader.ReadInt32();
            var type = reader.ReadInt32();
            var body = Encoding.UTF8.GetString(reader.ReadBytes(size - 8)).TrimEnd('\0');
            if (type == 3)
            {
                authenticated = body == flags["--rcon-password"];
                Send(authenticated ? id : -1, 2, "");
            }
            else if (authenticated && type == 2)
            {
                var reply = Command(body);
                Send(id, 0, reply ?? "");
                if (reply == null)
                {
                    Quit();
                }
            }
        }
    }
    catch (EndOfStreamException)
    {
    }
}

string input;
while ((input = Console.ReadLine()) != null)
{
    if (Command(input) == null)
    {
        Quit();
    }
}
// The server goes on when its input closes.
Thread.Sleep(Timeout.Infinite);
return 0;
