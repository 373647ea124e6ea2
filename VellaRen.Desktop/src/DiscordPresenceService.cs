/*
 * Keeps a Discord activity in step with the app by funnelling every request through one channel
 * that a single background task drains, so the client, the latest and published presentations and
 * the generation counter are touched only on that task. SetEnabled, Update and FlushAsync just
 * enqueue messages, and client callbacks come back as messages tagged with the generation of the
 * client that raised them. DisposeAsync queues a stop, completes the writer and waits for the
 * worker to end.
 */
using System.Threading.Channels;
using VellaRen.Core;

namespace VellaRen.Desktop;

public sealed class DiscordPresenceService : IAsyncDisposable
{
    private readonly DiscordPresenceConfiguration configuration;
    private readonly Func<DiscordPresenceConfiguration, IDiscordPresenceClient> factory;
    private readonly bool suppressed;
    private readonly Task worker;
    /// <summary>
    /// SingleReader matches the one RunAsync loop; because the channel is unbounded, TryWrite fails
    /// only after the writer has been completed.
    /// </summary>
    private readonly Channel<Message> messages = Channel.CreateUnbounded<Message>(new UnboundedChannelOptions { SingleReader = true });
    private IDiscordPresenceClient? client;
    private PresencePresentation latest = new("Ready to connect");
    private PresencePresentation? published;
    private bool enabled;
    /// <summary>
    /// Bumped for each new client and each stop: a client created with token 1 is stopped, the
    /// counter becomes 2, and a late "ready" tagged 1 no longer matches and is ignored.
    /// </summary>
    private long generation;
    /// <summary>
    /// Becomes 1 exactly once through Interlocked.Exchange in DisposeAsync; the Volatile.Read
    /// checks make later calls stop queuing messages.
    /// </summary>
    private int disposing;

    public bool Enabled => enabled;
    public string Status { get; private set; } = "Not connected to Discord";

    public event Action<string>? StatusChanged;

    public DiscordPresenceService(DiscordPresenceConfiguration configuration, bool suppressed = false, Func<DiscordPresenceConfiguration, IDiscordPresenceClient>? factory = null)
    {
        this.configuration = configuration;
        this.suppressed = suppressed;
        this.factory = factory ?? (config => new DiscordSdkPresenceClient(config));
        worker = Task.Run(RunAsync);
    }

    public static bool SuppressedFor(string[] args) => args.Any(a => a is "--preview" or "--render-preview" or "--ui-regression" or "--smoke" or "--live-check" or "--scan-check" or "--route-check" or "--connection-regression" or "--presence-regression" or "--mode-a-check");
    public void SetEnabled(bool value) { if (Volatile.Read(ref disposing) == 0) messages.Writer.TryWrite(new Message("enabled", Enabled: value)); }
    public void Update(PresencePresentation value) { if (Volatile.Read(ref disposing) == 0) messages.Writer.TryWrite(new Message("update", Presentation: value)); }
    public Task FlushAsync()
    {
        if (Volatile.Read(ref disposing) != 0) return worker;
        var completion = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        // A completed writer rejects the write, so the completion is resolved at once instead of
        // waiting forever.
        if (!messages.Writer.TryWrite(new Message("flush", Completion: completion))) completion.TrySetResult();
        // A flush queued behind stop is never read, so it also ends when the worker does.
        return Task.WhenAny(completion.Task, worker);
    }

    private void SetStatus(string value)
    {
        if (Status == value) return;
        Status = value;
        // Handler exceptions are swallowed so a subscriber cannot break the worker loop.
        try { StatusChanged?.Invoke(value); } catch { }
    }

    private void StopClient()
    {
        // Incremented before the old client is cleared, so events it already queued are discarded.
        generation++;
        var old = client;
        client = null;
        published = null;
        if (old is null) return;
        try { old.Clear(); } catch { }
        try { old.Dispose(); } catch { }
    }

    private void Send(bool force = false)
    {
        if (!enabled || suppressed || !configuration.Valid) return;
        if (client is null)
        {
            client = factory(configuration);
            // Each callback captures this client's token and only writes to the channel, leaving
            // all state changes to the worker.
            var token = ++generation;
            client.Ready += () => messages.Writer.TryWrite(new Message("ready", Generation: token));
            client.Unavailable += () => messages.Writer.TryWrite(new Message("unavailable", Generation: token));
            client.Acknowledged += () => messages.Writer.TryWrite(new Message("acknowledged", Generation: token));
            client.Initialize();
            SetStatus("Waiting for Discord");
        }
        // Unless forced, an already published presentation is not sent again.
        if (!force && published == latest) return;
        client.Publish(latest, force);
        published = latest;
    }

    private async Task RunAsync()
    {
        // Messages are handled strictly in order, so a flush completes only after every message
        // queued before it.
        await foreach (var message in messages.Reader.ReadAllAsync())
        {
            try
            {
                switch (message.Kind)
                {
                    case "enabled":
                        enabled = message.Enabled;
                        if (!enabled) { StopClient(); SetStatus("Off"); }
                        else if (suppressed) SetStatus("Not shown during previews");
                        else if (!configuration.Valid) SetStatus("Discord activity unavailable");
                        else Send();
                        break;
                    case "update": latest = message.Presentation!; Send(); break;
                    // Ready forces a publish so a newly connected client receives the current
                    // presentation even if it was published before the connection was up.
                    case "ready": if (message.Generation == generation && client is not null) Send(true); break;
                    case "acknowledged": if (message.Generation == generation && client is not null) SetStatus("Shown on Discord"); break;
                    case "unavailable": if (message.Generation == generation && client is not null) SetStatus("Waiting for Discord"); break;
                    // Returning ends the loop, so anything queued behind stop is never read.
                    case "stop": enabled = false; StopClient(); SetStatus("Off"); return;
                }
            }
            catch
            {
                // Any failure while handling a message drops the client and reports it, and the
                // loop goes on with the next message.
                StopClient();
                SetStatus("Discord activity unavailable");
            }
            finally { message.Completion?.TrySetResult(); }
        }
    }

    public async ValueTask DisposeAsync()
    {
        if (Interlocked.Exchange(ref disposing, 1) == 0)
        {
            // Stop is written before the writer is completed, so it is the last message the worker
            // reads.
            messages.Writer.TryWrite(new Message("stop"));
            messages.Writer.TryComplete();
        }
        await worker.ConfigureAwait(false);
    }

/// <summary>
/// Kind selects the branch in RunAsync, and only the fields that branch reads are set.
/// </summary>
private sealed record Message(string Kind, bool Enabled = false, PresencePresentation? Presentation = null, long Generation = 0, TaskCompletionSource? Completion = null);
}
