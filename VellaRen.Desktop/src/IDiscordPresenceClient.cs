using VellaRen.Core;

namespace VellaRen.Desktop;

/// <summary>
/// The connection to Discord that DiscordPresenceService drives from its worker loop.
/// </summary>
public interface IDiscordPresenceClient : IDisposable
{
    event Action? Ready;
    event Action? Unavailable;
    event Action? Acknowledged;
    void Initialize();
    void Publish(PresencePresentation presentation, bool force);
    void Clear();
}
