/*
 * Holds user settings as a mutable object: connection method, UI version, service selection,
 * per-service process paths and a quality policy.
 */
using System.Collections.Generic;

namespace VellaRen.Core;

public sealed class AppSettings
{
    public ConnectionMethod Method { get; set; }
    public int UiVersion { get; set; }
    public bool AutoSwitch { get; set; } = false;
    /// <summary>
    /// Starts as an empty array rather than null, so callers can enumerate it without a null check.
    /// </summary>
    public string[] SelectedServices { get; set; } = System.Array.Empty<string>();
    public bool SameCountry { get; set; }
    public Dictionary<string, string[]> CustomProcessPaths { get; set; } = new();
    public QualityPolicy Quality { get; set; } = new();
}
