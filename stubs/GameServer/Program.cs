// Stand-in for the Windrose dedicated game server and its RCON add-on (a plain stand-in, not the
// game): run from an install folder, it appends to R5/Saved/Logs/R5.log, serves Source RCON on
// 127.0.0.1 with the port and password of R5/Binaries/Win64/windrosercon/settings.ini, logs each
// command to windrosercon/rcon.log, and takes the players online from windrosercon/players.txt.
using System.Buffers.Binary;
using System.Net;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace WindroseServer.Stub;

internal static class Program
{
    private const string Version = "1.0.0 (stand-in)";
    private static readonly Regex AccountId = new("^[0-9a-fA-F]{32}$");
    private static readonly object Gate = new();
    private static string _root = "";
    private static string _rconDir = "";
    private static PosixSignalRegistration? _onTerm;

    public static async Task Main(string[] args)
    {
        _root = Directory.GetCurrentDirectory();
        _rconDir = Path.Combine(_root, "R5", "Binaries", "Win64", "windrosercon");
        Directory.CreateDirectory(Path.Combine(_root, "R5", "Saved", "Logs"));
        Dictionary<string, string> ini = ReadIni(Path.Combine(_rconDir, "settings.ini"));
        int port = int.Parse(ini.GetValueOrDefault("Port", "25575"));
        string password = ini.GetValueOrDefault("Password", "");

        ServerLog($"Server started, pid {Environment.ProcessId}, arguments '{string.Join(' ', args)}'");
        _onTerm = PosixSignalRegistration.Create(PosixSignal.SIGTERM, _ => ServerLog("Server shutting down"));
        TcpListener listener = new(IPAddress.Loopback, port);
        listener.Start();
        ServerLog($"RCON listening on 127.0.0.1:{port}");
        while (true)
        {
            TcpClient client = await listener.AcceptTcpClientAsync();
            _ = ServeAsync(client, password);
        }
    }

    private static async Task ServeAsync(TcpClient client, string password)
    {
        string peer = client.Client.RemoteEndPoint?.ToString() ?? "?";
        ServerLog($"RCON connection from {peer}");
        using (client)
        {
            NetworkStream stream = client.GetStream();
            try
            {
                (int id, int type, string body) = await ReadAsync(stream);
                bool ok = type == 3 && body == password;
                // A refused login is answered with request id -1, then the connection is closed.
                await WriteAsync(stream, ok ? id : -1, 2, "");
                if (!ok)
                {
                    ServerLog($"RCON login refused for {peer}");
                    return;
                }
                while (true)
                {
                    (id, _, body) = await ReadAsync(stream);
                    ServerLog($"RCON command from {peer}: {body}");
                    string answer;
                    lock (Gate)
                    {
                        File.AppendAllText(Path.Combine(_rconDir, "rcon.log"), $"[{DateTime.Now:yyyy-MM-dd HH:mm:ss}] {peer} > {body}\n");
                        answer = Execute(body.Trim());
                    }
                    await WriteAsync(stream, id, 0, answer);
                }
            }
            catch (Exception ex)
            {
                ServerLog($"RCON connection from {peer} closed{(ex is IOException ? "" : $" ({ex.Message})")}");
            }
        }
    }

    private static string Execute(string line)
    {
        string[] parts = line.Split(' ', 3, StringSplitOptions.RemoveEmptyEntries);
        string verb = parts.Length > 0 ? parts[0].ToLowerInvariant() : "";
        string id = parts.Length > 1 ? parts[1].ToUpperInvariant() : "";
        if (verb is "kick" or "ban" or "unban" or "getpos" && !AccountId.IsMatch(id))
        {
            return $"Usage: {verb} <account_id>{(verb == "ban" ? " [reason]" : "")} (account id: 32 hex chars)";
        }

        List<Ban> bans = LoadBans();
        List<string> online = OnlinePlayers(bans);
        switch (verb)
        {
            case "help":
                return "Commands: help, info, showplayers, kick <account_id>, ban <account_id> [reason], unban <account_id>, banlist, getpos <account_id>";
            case "info":
                using (JsonDocument doc = JsonDocument.Parse(File.ReadAllText(Path.Combine(_root, "R5", "ServerDescription.json")), new JsonDocumentOptions { CommentHandling = JsonCommentHandling.Skip }))
                {
                    JsonElement d = doc.RootElement;
                    return $"Server Name: {d.GetProperty("ServerName").GetString()}\nInvite Code: {d.GetProperty("InviteCode").GetString()}\n"
                        + $"Version: {Version}\nPlayers: {online.Count}/{d.GetProperty("MaxPlayerCount").GetInt32()}";
                }
            case "showplayers":
                return $"Players online: {online.Count}\nCurrent Players:\n"
                    + string.Concat(online.Select((p, i) => $"{i + 1}. {p}\n"));
            case "kick":
                if (!online.Contains(id))
                {
                    return $"Player {id} is not online";
                }
                RemovePlayer(id);
                return $"Kicked {id}";
            case "ban":
                bans.RemoveAll(b => b.AccountId == id);
                bans.Add(new Ban(id, parts.Length > 2 ? parts[2].Trim() : null));
                SaveBans(bans);
                RemovePlayer(id);
                return $"Banned {id}";
            case "unban":
                if (bans.RemoveAll(b => b.AccountId == id) == 0)
                {
                    return $"{id} is not banned";
                }
                SaveBans(bans);
                return $"Unbanned {id}";
            case "banlist":
                return $"Bans: {bans.Count}\n"
                    + string.Concat(bans.Select(b => b.Reason is null ? $"{b.AccountId}\n" : $"{b.AccountId} - {b.Reason}\n"));
            case "getpos":
                if (!online.Contains(id))
                {
                    return $"Player {id} is not online";
                }
                // A made-up position, fixed per account id.
                return $"{id}: X={Convert.ToInt32(id[..4], 16)}.0 Y={Convert.ToInt32(id[4..8], 16)}.0 Z={Convert.ToInt32(id[8..10], 16)}.0";
            default:
                return $"Unknown command '{verb}'. Type 'help' for the list of commands.";
        }
    }

    private sealed record Ban(string AccountId, string? Reason);

    private static string BansPath => Path.Combine(_rconDir, "banlist.json");

    private static List<Ban> LoadBans() =>
        File.Exists(BansPath) ? JsonSerializer.Deserialize<List<Ban>>(File.ReadAllText(BansPath)) ?? new() : new();

    private static void SaveBans(List<Ban> bans) =>
        File.WriteAllText(BansPath, JsonSerializer.Serialize(bans, new JsonSerializerOptions { WriteIndented = true }));

    private static string PlayersPath => Path.Combine(_rconDir, "players.txt");

    /// <summary>The account ids listed in players.txt, banned ones left out.</summary>
    private static List<string> OnlinePlayers(List<Ban> bans) =>
        !File.Exists(PlayersPath) ? new() : File.ReadAllLines(PlayersPath)
            .Select(l => l.Trim().ToUpperInvariant())
            .Where(l => AccountId.IsMatch(l) && bans.All(b => b.AccountId != l))
            .Distinct()
            .ToList();

    private static void RemovePlayer(string id)
    {
        if (File.Exists(PlayersPath))
        {
            File.WriteAllLines(PlayersPath, File.ReadAllLines(PlayersPath).Where(l => !l.Trim().Equals(id, StringComparison.OrdinalIgnoreCase)));
        }
    }

    private static Dictionary<string, string> ReadIni(string path)
    {
        Dictionary<string, string> values = new(StringComparer.OrdinalIgnoreCase);
        foreach (string line in File.Exists(path) ? File.ReadAllLines(path) : Array.Empty<string>())
        {
            int eq = line.IndexOf('=');
            if (eq > 0 && !line.TrimStart().StartsWith(';'))
            {
                values[line[..eq].Trim()] = line[(eq + 1)..].Trim();
            }
        }
        return values;
    }

    private static void ServerLog(string text)
    {
        lock (Gate)
        {
            File.AppendAllText(Path.Combine(_root, "R5", "Saved", "Logs", "R5.log"), $"[{DateTime.Now:yyyy.MM.dd-HH.mm.ss:fff}] {text}\n");
        }
    }

    private static async Task<(int Id, int Type, string Body)> ReadAsync(Stream stream)
    {
        byte[] head = new byte[4];
        await ReadFullyAsync(stream, head);
        byte[] rest = new byte[BinaryPrimitives.ReadInt32LittleEndian(head)];
        await ReadFullyAsync(stream, rest);
        return (BinaryPrimitives.ReadInt32LittleEndian(rest), BinaryPrimitives.ReadInt32LittleEndian(rest.AsSpan(4)),
            Encoding.UTF8.GetString(rest, 8, Math.Max(0, rest.Length - 10)));
    }

    private static async Task ReadFullyAsync(Stream stream, byte[] buffer)
    {
        try
        {
            await stream.ReadExactlyAsync(buffer);
        }
        catch (EndOfStreamException ex)
        {
            throw new IOException("connection closed", ex);
        }
    }

    private static async Task WriteAsync(Stream stream, int id, int type, string body)
    {
        byte[] text = Encoding.UTF8.GetBytes(body);
        byte[] packet = new byte[14 + text.Length];
        BinaryPrimitives.WriteInt32LittleEndian(packet, 10 + text.Length);
        BinaryPrimitives.WriteInt32LittleEndian(packet.AsSpan(4), id);
        BinaryPrimitives.WriteInt32LittleEndian(packet.AsSpan(8), type);
        text.CopyTo(packet, 12);
        await stream.WriteAsync(packet);
    }
}
