/*
 * Connects the app's presence layer to Discord through the DiscordRPC client. Configuration is
 * read from assets/presence/config.json under a base directory, and a read or parse failure yields
 * an empty configuration that fails Valid. DiscordSdkPresenceClient turns a PresencePresentation
 * into a RichPresence payload. It relays the client's connection, error and acknowledgement
 * callbacks as its own events, and lets Clear block briefly until the clear is echoed back. A
 * nested logger passes only selected SDK messages on to Diagnostic.
 */
using System.Text.Json;
using DiscordRPC;
using VellaRen.Core;

namespace VellaRen.Desktop;

public sealed record DiscordPresenceConfiguration(string ApplicationId, string LargeImageKey)
{
    public const string Website = "https://velvazo.example";
    public const string ButtonLabel = "Visit Velvazo";
    /// <summary>
    /// Both parts must hold. The id has 16 to 20 characters and parses as a nonzero ulong, so
    /// sixteen zeros fail. The image key is 1 to 32 ASCII letters, digits, hyphens or underscores.
    /// </summary>
    public bool Valid => ApplicationId is { Length: >= 16 and <= 20 } && ulong.TryParse(ApplicationId, out ulong id) && id > 0
                             && LargeImageKey is { Length: > 0 and <= 32 } && LargeImageKey.All(c => char.IsAsciiLetterOrDigit(c) || c is '-' or '_');

    public static DiscordPresenceConfiguration Load(string baseDir)
    {
        try
        {
            string path = Path.Combine(baseDir, "assets", "presence", "config.json");
            // A file containing only JSON null deserializes to null and, like a missing or
            // malformed file below, becomes the empty configuration; other exception types still
            // propagate.
            return JsonSerializer.Deserialize<DiscordPresenceConfiguration>(File.ReadAllText(path), LocalStore.Json)
                   ?? new DiscordPresenceConfiguration("", "");
        }
        catch (Exception e) when (e is IOException or JsonException or UnauthorizedAccessException)
        {
            return new DiscordPresenceConfiguration("", "");
        }
    }
}

public sealed class DiscordSdkPresenceClient : IDiscordPresenceClient
{
    private readonly DiscordPresenceConfiguration config;
    private readonly DiscordRpcClient client;
    private readonly ManualResetEventSlim clearAcknowledged = new(false);

    public DiscordSdkPresenceClient(DiscordPresenceConfiguration config)
    {
        this.config = config;
        client = new DiscordRpcClient(config.ApplicationId, autoEvents: true,
            logger: new ProtocolLogger(s => Diagnostic?.Invoke(s))) { SkipIdenticalPresence = true };
        // Strips assets from every incoming presence message before the client handles it; the
        // update handler then puts the configured artwork back on the current presence so it
        // matches what ToPayload builds.
        client.OnRpcMessage += (_, message) => NormalizeResponse(message);
        client.OnReady += (_, _) => { Diagnostic?.Invoke("READY"); Ready?.Invoke(); };
        client.OnClose += (_, _) => Unavailable?.Invoke();
        client.OnError += (_, error) => { Diagnostic?.Invoke("ERROR " + error.Code); Unavailable?.Invoke(); };
        client.OnConnectionFailed += (_, error) => { Diagnostic?.Invoke("PIPE " + error.FailedPipe); Unavailable?.Invoke(); };
        client.OnPresenceUpdate += (_, message) =>
        {
            // A reply with no presence, or with neither details nor state, is taken as the answer
            // to a clear rather than to a publish.
            if (message.Presence is null || (message.Presence.Details is null && message.Presence.State is null))
            {
                clearAcknowledged.Set();
                Diagnostic?.Invoke("CLEAR_ACTIVITY acknowledged");
                return;
            }
            if (client.CurrentPresence is { } current) current.Assets = Artwork(config);
            Diagnostic?.Invoke("SET_ACTIVITY acknowledged");
            Acknowledged?.Invoke();
        };
    }

    public static void NormalizeResponse(DiscordRPC.Message.IMessage message)
    {
        if (message is DiscordRPC.Message.PresenceMessage { Presence: { } presence })
            presence.Assets = null;
    }

    private static Assets Artwork(DiscordPresenceConfiguration config) => new()
    {
        LargeImageKey = config.LargeImageKey,
        LargeImageText = "VellaRen"
    };

    public event Action? Ready;
    public event Action? Unavailable;
    public event Action? Acknowledged;
    public event Action<string>? Diagnostic;

    public void Initialize() => client.Initialize();

    /// <summary>
    /// force turns off identical-presence skipping for this one send; finally restores skipping
    /// even if SetPresence throws.
    /// </summary>
    public void Publish(PresencePresentation presentation, bool force)
    {
        client.SkipIdenticalPresence = !force;
        try { client.SetPresence(ToPayload(config, presentation)); }
        finally { client.SkipIdenticalPresence = true; }
    }

    public static RichPresence ToPayload(DiscordPresenceConfiguration config, PresencePresentation p) => new()
    {
        Details = p.Details,
        State = p.State,
        Type = ActivityType.Playing,
        Timestamps = p.StartedAt is { } started ? new Timestamps(started.UtcDateTime) : null,
        Assets = Artwork(config),
        Buttons = [new Button { Label = DiscordPresenceConfiguration.ButtonLabel,
                                Url = DiscordPresenceConfiguration.Website }],
    };

    public void Clear()
    {
        // Read before ClearPresence so it reflects whether a presence was set beforehand; only
        // then, with the client initialized, is an acknowledgement awaited.
        bool initialized = client.CurrentPresence is not null;
        // Reset first so an acknowledgement from an earlier clear cannot end this wait; after
        // three seconds Clear returns regardless.
        clearAcknowledged.Reset();
        client.ClearPresence();
        if (initialized && client.IsInitialized) clearAcknowledged.Wait(TimeSpan.FromSeconds(3));
    }

    public void Dispose()
    {
        if (client.CurrentUser is null) client.ShutdownOnly = false;
        client.Dispose();
    }

    /// <summary>
    /// Level is stored but never consulted; filtering is done by matching exact SDK message
    /// templates.
    /// </summary>
    private sealed class ProtocolLogger(Action<string> write) : DiscordRPC.Logging.ILogger
    {
        public DiscordRPC.Logging.LogLevel Level { get; set; }

        public void Trace(string message, params object[] args)
        {
            if (message is "Attempting to send payload: {0}" or "Sending payload: {0}" or
                "Sent Successfully." or "Enqueue Command: {0}")
                write(args.Length > 0 ? message.Replace("{0}", args[0]?.ToString()) : message);
        }
        public void Info(string message, params object[] args)
        { if (message == "Handling Response. Cmd: {0}, Event: {1}") write("Response " + args[0]); }
        public void Warning(string message, params object[] args) { }
        public void Error(string message, params object[] args)
        {
            // Exception text is never forwarded: the placeholder becomes NullReference for a
            // null-reference message and SDK error for anything else.
            if (message is "Failed to process event! {0}" or "Failed to parse event! {0}"
                        or "Unhandled Exception while processing event: {0}" or "Unhandled Exception: {0}")
                write(message.Replace("{0}", args.FirstOrDefault()?.ToString() == "Object reference not set to an instance of an object."
                    ? "NullReference" : "SDK error"));
        }
    }
}
