/*
 * Maps keys and raw texts to the English shown in the window. Get returns the window texts by key.
 * Message replaces a known raw message with friendlier wording and returns any other text
 * unchanged; for example "Proxy request timed out" becomes "Server did not answer in time".
 */
namespace VellaRen.Desktop;

/// <summary>
/// The English texts of the window, by key, and the text shown for a manager message or a result's
/// error.
/// </summary>
public static class Localizer
{
    /// <summary>
    /// Get hands out this same instance, not a copy.
    /// </summary>
    private static readonly Dictionary<string, string> English = new()
    {
        ["Auto"] = "Automatic", ["ModeA"] = "Local", ["ModeB"] = "Servers", ["All"] = "All methods",
        ["Idle"] = "Ready", ["Scanning"] = "Testing", ["Connecting"] = "Connecting", ["Connected"] = "Connected",
        ["Recovering"] = "Reconnecting", ["Faulted"] = "Not connected",
        ["ChooseFirst"] = "Choose at least one app to begin", ["Refreshed"] = "Connection lists updated",
        ["Cancel"] = "Cancel", ["Disconnect"] = "Disconnect", ["Connect"] = "Connect",
        ["SelectedCount"] = "selected", ["ResultsCount"] = "results",
        ["NoNewOptions"] = "Connection lists not loaded yet", ["LastUpdated"] = "Last updated",
        ["Apps"] = "Apps", ["Method"] = "Method", ["TestAll"] = "Test all", ["UpdateConnections"] = "Update connections",
        ["Results"] = "Results", ["NoResults"] = "No results yet. Test connections to fill this list.",
        ["Measure"] = "Measure", ["ConnectSelected"] = "Connect selected", ["Previous"] = "Previous", ["Next"] = "Next",
        ["Country"] = "Country", ["Sort"] = "Sort", ["SortLatency"] = "Lowest ping first",
        ["Limits"] = "Limits", ["Ping"] = "Ping", ["Jitter"] = "Jitter", ["Loss"] = "Loss", ["Download"] = "Download", ["Upload"] = "Upload",
        ["AutoSwitch"] = "Switch automatically when the connection fails", ["SameCountry"] = "Stay in the same country",
        ["DiscordActivity"] = "Discord activity",
    };

    /// <summary>
    /// Keys must match the raw text exactly, including case, because the default comparer is used.
    /// </summary>
    private static readonly Dictionary<string, string> Messages = new()
    {
        ["Unavailable"] = "No connections are available right now. Try again later.",
        ["Country excluded"] = "Server country is outside your filter or unknown",
        ["Proxy request timed out"] = "Server did not answer in time",
    };

    public static Dictionary<string, string> Get() => English;

    public static string Message(string raw) => Messages.GetValueOrDefault(raw, raw);

    /// <summary>
    /// Result errors use the same table and fallback as manager messages.
    /// </summary>
    public static string Failure(string error) => Message(error);
}
