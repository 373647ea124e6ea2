/*
 * Keeps a fixed catalogue of target services, each with the domains, probe URLs and process names
 * that identify it, and resolves user-chosen ids against it. Selected matches ids without regard
 * to case. It rejects an empty or partly unknown selection outright. It returns matches in
 * catalogue order rather than input order.
 */
namespace VellaRen.Core;

/// <summary>
/// Id is the key that Selected matches without regard to case; the three arrays hold one service's
/// hostnames, HTTPS probe addresses and executable file names.
/// </summary>
public sealed record ServiceSpec(
    string Id, string Name, string[] Domains, string[] ProbeUrls, string[] ProcessNames);

/// <summary>Streaming/VoIP services the user can target.</summary>
public static class Services
{
    /// <summary>
    /// Catalogue order decides the order Selected returns, and ids must stay unique or one
    /// selection yields several specs.
    /// </summary>
    public static readonly ServiceSpec[] All =
    [
        new("discord", "Discord",
            ["discord.com", "discord.gg", "discordapp.com", "discordapp.net",
             "discord.media", "discordcdn.com", "discordapp.io", "dis.gd"],
            ["https://discord.com/api/v10/gateway", "https://gateway.discord.gg/"],
            ["Discord.exe", "DiscordPTB.exe", "DiscordCanary.exe"]),
        new("youtube", "YouTube",
            ["youtube.com", "youtu.be", "googlevideo.com", "ytimg.com",
             "youtube-nocookie.com", "youtubei.googleapis.com",
             "youtube.googleapis.com", "jnn-pa.googleapis.com", "ggpht.com",
             "accounts.google.com", "oauth2.googleapis.com"],
            ["https://www.youtube.com/", "https://i.ytimg.com/vi/jNQXAC9IVRw/default.jpg"],
            ["YouTube.exe", "YouTubeMusic.exe", "youtube-music.exe", "ytmdesktop.exe", "YTMusic.exe"]),
        new("soundcloud", "SoundCloud",
            ["soundcloud.com", "sndcdn.com", "soundcloud.cloud", "soundcloud.app.goo.gl"],
            ["https://soundcloud.com/", "https://soundcloud.com/discover"],
            ["SoundCloud.exe", "SoundCloud Desktop.exe"]),
        new("spotify", "Spotify",
            ["spotify.com", "scdn.co", "spotifycdn.com", "spotifycdn.net",
             "spoti.fi", "spotify.net", "audio-ak-spotify-com.akamaized.net",
             "heads-ak-spotify-com.akamaized.net"],
            ["https://open.spotify.com/", "https://accounts.spotify.com/en/login"],
            ["Spotify.exe"]),
        new("twitch", "Twitch",
            ["twitch.tv", "ttvnw.net", "jtvnw.net", "twitchcdn.net",
             "twitchsvc.net", "ext-twitch.tv"],
            ["https://www.twitch.tv/", "https://player.twitch.tv/"],
            ["Twitch.exe"]),
        new("kick", "Kick",
            ["kick.com", "kick.live", "kickstatic.com", "kicdn.com",
             "fa723fc1b171.us-west-2.playback.live-video.net"],
            ["https://kick.com/", "https://player.kick.com/"],
            ["Kick.exe"]),
    ];

    public static ServiceSpec[] Selected(IEnumerable<string> ids)
    {
        // Folding case here merges duplicates, so ["Discord", "discord"] yields one spec.
        var set = ids.ToHashSet(StringComparer.OrdinalIgnoreCase);
        // Validation is all-or-nothing: ["discord", "foo"] throws rather than returning Discord
        // alone.
        if (set.Count == 0 || set.Any(id => !All.Any(s => string.Equals(s.Id, id, StringComparison.OrdinalIgnoreCase))))
            throw new ArgumentException("Select at least one known service.");
        // Filtering All rather than the set keeps catalogue order, so ["kick", "discord"] returns
        // Discord then Kick.
        return [.. All.Where(s => set.Contains(s.Id))];
    }
}
