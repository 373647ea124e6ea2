/*
 * Builds presence text from the connection state. Only a confirmed connection with full coverage
 * and a known start time gets the detailed form, with country, last ping and start time. Every
 * other case maps the state to a short summary with no timestamp.
 */
namespace VellaRen.Core;

using System.Globalization;

public sealed record PresencePresentation(string Details, string? State = null, System.DateTimeOffset? StartedAt = null)
{
    public static PresencePresentation From(
        ConnectionState state,
        ScanResult? active,
        System.DateTimeOffset? connectedAt)
    {
        if (state == ConnectionState.Connected &&
            active?.Stage == "Connected" &&
            active.FullCoverage &&
            connectedAt is { } connected)
        {
            var details = "Connected";
            // Country is added only for Method2 with a known foreign code whose looked-up name
            // differs from the code, so an unresolved code is not shown as a name.
            if (active.Method == ConnectionMethod.Method2 &&
                ConnectionRules.KnownForeignCountry(active.CountryCode) &&
                CountryLookup.Name(active.CountryCode) != active.CountryCode)
            {
                details += " · " + CountryLookup.Name(active.CountryCode);
            }
            double? ping = active.Metrics?.PingMs;
            return new PresencePresentation(
                details,
                active.Metrics?.ProbesReceived > 0 && ping is { } value &&
                    double.IsFinite(value) && value >= 0
                    ? "Last measured ping: " + value.ToString("0.#", CultureInfo.InvariantCulture) + " ms"
                    : null,
                connected);
        }
        var summary = state switch
        {
            ConnectionState.Scanning => "Finding best connection",
            ConnectionState.Connecting => "Connecting",
            ConnectionState.Recovering => "Reconnecting",
            ConnectionState.Faulted or ConnectionState.Connected => "Connection unavailable",
            _ => "Ready to connect"
        };
        return new PresencePresentation(summary);
    }
}
