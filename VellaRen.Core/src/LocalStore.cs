using System.Net.NetworkInformation;
using System.Security.Cryptography;
using System.Text.Json;

namespace VellaRen.Core;

/// <summary>
/// The user's files: JSON settings and state, encrypted subscription copies and scan history, all
/// under Root.
/// </summary>
public sealed class LocalStore
{
    /// <summary>
    /// Shared options; names are read case-insensitively, so output written with the default
    /// options and the shipped JSON files both read back.
    /// </summary>
    public static readonly JsonSerializerOptions Json = new() { PropertyNameCaseInsensitive = true };

    private readonly object keyGate = new();
    private byte[]? key;

    public string Root { get; }

    /// <summary>
    /// A null root means the user's own folder, LocalApplicationData/VellaRen.
    /// </summary>
    public LocalStore(string? root) =>
        Root = root ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "VellaRen");

    private string PathOf(string name) { Directory.CreateDirectory(Root); return Path.Combine(Root, name); }

    /// <summary>
    /// A missing or unreadable file gives the fallback.
    /// </summary>
    public T Read<T>(string name, T fallback)
    {
        try { return JsonSerializer.Deserialize<T>(File.ReadAllText(PathOf(name)), Json) ?? fallback; }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or JsonException) { return fallback; }
    }

    public void Write<T>(string name, T value) => WriteBytes(PathOf(name), JsonSerializer.SerializeToUtf8Bytes(value, Json));

    // The file is replaced in one step, so a crash mid-write leaves the previous copy.
    private static void WriteBytes(string path, byte[] data)
    {
        var temporary = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
        File.WriteAllBytes(temporary, data);
        File.Move(temporary, path, true);
    }

    /// <summary>
    /// Secrets are AES-GCM sealed under a random key kept in the store: nonce, tag, then cipher
    /// text. Data that does not decrypt throws CryptographicException.
    /// </summary>
    public byte[]? ReadSecret(string name)
    {
        var path = PathOf(name);
        if (!File.Exists(path)) return null;
        var data = File.ReadAllBytes(path);
        if (data.Length < 28) throw new CryptographicException("Invalid protected data");
        var plain = new byte[data.Length - 28];
        using var aes = new AesGcm(Key(), 16);
        aes.Decrypt(data.AsSpan(0, 12), data.AsSpan(28), data.AsSpan(12, 16), plain);
        return plain;
    }

    public void WriteSecret(string name, byte[] value)
    {
        var data = new byte[28 + value.Length];
        RandomNumberGenerator.Fill(data.AsSpan(0, 12));
        using var aes = new AesGcm(Key(), 16);
        aes.Encrypt(data.AsSpan(0, 12), value, data.AsSpan(28), data.AsSpan(12, 16));
        WriteBytes(PathOf(name), data);
    }

    // One key per store, made once even when several subscriptions are saved at the same time.
    private byte[] Key()
    {
        lock (keyGate)
        {
            if (key is not null) return key;
            var path = PathOf("store.key");
            if (File.Exists(path) && File.ReadAllBytes(path) is { Length: 32 } saved) return key = saved;
            key = RandomNumberGenerator.GetBytes(32);
            WriteBytes(path, key);
            return key;
        }
    }

    private static string HistoryName(string network, string[] selected) =>
        "history-" + Node.Hash(network + "|" + string.Join(',', selected.Order()))[..16] + ".json";

    /// <summary>
    /// Scan results kept for one network and one service selection.
    /// </summary>
    public ScanResult[] History(string network, string[] selected) => Read<ScanResult[]>(HistoryName(network, selected), []);

    public void SaveHistory(string network, string[] selected, IEnumerable<ScanResult> results) =>
        Write(HistoryName(network, selected), results.ToArray());

    /// <summary>
    /// Identifies the network the machine is on from the adapters that are up and have a gateway,
    /// leaving out loopback and the tunnel adapter, so connecting does not change it. Empty with
    /// no network.
    /// </summary>
    public static string NetworkKey()
    {
        try
        {
            var parts = NetworkInterface.GetAllNetworkInterfaces()
                .Where(n => n.OperationalStatus == OperationalStatus.Up && n.NetworkInterfaceType != NetworkInterfaceType.Loopback && n.Name != "VellaRen")
                .Select(n => (n.Id, Gateways: n.GetIPProperties().GatewayAddresses.Select(g => g.Address.ToString()).Order().ToArray()))
                .Where(n => n.Gateways.Length > 0)
                .Select(n => n.Id + "=" + string.Join(',', n.Gateways))
                .Order()
                .ToArray();
            return parts.Length == 0 ? "" : Node.Hash(string.Join(';', parts));
        }
        catch (NetworkInformationException) { return ""; }
    }
}
