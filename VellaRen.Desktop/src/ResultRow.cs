/*
 * Wraps one ScanResult as a bindable row and turns its measurements into display text, with "--"
 * where a value is missing. Each display property reads the current Result when asked, so Update
 * swaps in a new result and then raises change notifications for the row's properties.
 */
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using VellaRen.Core;

namespace VellaRen.Desktop;

public sealed class ResultRow : Observable
{
    public ScanResult Result { get; private set; }
    public string Name => Result.Name;
    public string MethodLabel => Localizer.Get()[Result.Method == ConnectionMethod.Method1 ? "ModeA" : "ModeB"];

    /// <summary>
    /// Null, NaN or infinity gives "--"; anything else keeps at most one decimal, so 12.34 with "
    /// ms" shows as "12.3 ms" and 12.0 as "12 ms".
    /// </summary>
    static string Number(double? n, string unit) => n is { } d && double.IsFinite(d) ? $"{d:0.#}{unit}" : "--";
    /// <summary>
    /// Prefers the measured ping and falls back to LatencyMs only when it is finite, so a missing
    /// or infinite latency still shows "--".
    /// </summary>
    public string Latency => Number(Result.Metrics?.PingMs ?? (double.IsFinite(Result.LatencyMs) ? Result.LatencyMs : null), " ms");
    public string Jitter => Number(Result.Metrics?.JitterMs, " ms");
    public string Loss => Number(Result.Metrics?.PacketLossPercent, "%");
    public string Download => Number(Result.Metrics?.DownloadMbps, "");
    public string Upload => Number(Result.Metrics?.UploadMbps, "");
    public string CountryCode => Result.CountryCode is "Unknown" or "Local" ? "--" : Result.CountryCode;
    public string Country => CountryLookup.Name(Result.CountryCode);
    /// <summary>
    /// Points at the flag image named after the country code under the app's assets folder, or null
    /// when no such file exists.
    /// </summary>
    public string? Flag => File.Exists(Path.Combine(AppContext.BaseDirectory, "assets", "flags", Result.CountryCode + ".png"))
        ? Path.Combine(AppContext.BaseDirectory, "assets", "flags", Result.CountryCode + ".png")
        : null;
    /// <summary>
    /// Stays "--" until at least one service has been checked; otherwise shows a whole percentage
    /// in the current culture.
    /// </summary>
    public string Stability => Result.Services.Length == 0 ? "--" : Result.Stability.ToString("P0", CultureInfo.CurrentCulture);
    /// <summary>
    /// The scan stage takes precedence, so FullCoverage only matters once the row is past
    /// connecting and measuring.
    /// </summary>
    public string Coverage => Result.Stage switch
    {
        "Connected" => "Connected",
        "Measuring quality" => "Checking",
        _ when Result.FullCoverage => "Verified",
        _ => "Online",
    };

    public string Detail
    {
        get
        {
            // An error replaces the whole detail line with its localized failure text.
            if (Result.Error is { } error)
                return Localizer.Failure(error);

            // A service counts as "Unstable" when it failed overall but passed some checks; an
            // unknown id contributes an empty name.
            string services = Result.Services.Length == 0
                ? "Service access has not been checked yet."
                : string.Join("  |  ", Result.Services.Select(s => (Services.All.FirstOrDefault(a => a.Id == s.ServiceId)?.Name) + ": " + (s.Success ? "OK" : s.Passed > 0 ? "Unstable" : "Unavailable")));
            string udp = Result.Metrics?.PacketLossPercent is null
                ? "UDP loss: not measured"
                : $"UDP loss: {Result.Metrics.UdpReceived}/{Result.Metrics.UdpSent} replies";
            string upload = Result.Metrics?.UploadNote is null ? "" : "  |  " + Result.Metrics.UploadNote;
            return $"{services}  |  {udp}{upload}";
        }
    }

    public ResultRow(ScanResult result) => Result = result;

    public void Update(ScanResult result)
    {
        Result = result;
        // Every display property derives from Result, so each name is raised here; a property left
        // off this list is not announced after an update.
        foreach (var name in new[] { "Name", "MethodLabel", "Latency", "Stability", "Coverage", "Detail", "Country", "CountryCode", "Flag", "Jitter", "Loss", "Download", "Upload" })
            Changed(name);
    }
}
