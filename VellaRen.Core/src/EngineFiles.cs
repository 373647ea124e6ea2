/*
 * Resolves engine binaries under an engines folder and checks each one against a SHA-256 manifest
 * before returning its path. Versions reads each engine's release file to report what is
 * installed.
 */
namespace VellaRen.Core;

using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using System.Security.Cryptography;
using System.Text.Json;

public sealed class EngineFiles(string root)
{
    public string Root { get; } = root;

    public string Verify(string relative)
    {
        // Rejects parent-directory segments and fully qualified paths before combining, since
        // Path.Combine drops Root when its later argument is fully qualified.
        if (relative.Contains("..") || Path.IsPathFullyQualified(relative)) throw new ArgumentException("Invalid engine path");
        var path = Path.Combine(Root, "engines", relative);
        if (!File.Exists(path)) throw new FileNotFoundException("Missing engine: " + relative);
        var manifest = File.ReadAllText(Path.Combine(Root, "engines", "manifest.json"));
        var expected = JsonSerializer.Deserialize<Dictionary<string,string>>(manifest)!;
        // Manifest keys use forward slashes, so a Windows-style "xray\xray.exe" is looked up as
        // "xray/xray.exe".
        var key = relative.Replace('\\', '/');
        if (!expected.TryGetValue(key, out var hash)) throw new InvalidOperationException("Engine is not in the pinned manifest");
        using var stream = File.OpenRead(path);
        // Convert.ToHexString yields uppercase hex, so the comparison ignores case to match
        // manifest entries written in either case.
        if (!Convert.ToHexString(SHA256.HashData(stream)).Equals(hash, StringComparison.OrdinalIgnoreCase)) throw new InvalidOperationException("Engine integrity check failed: " + relative);
        return path;
    }

    public string Versions() => string.Join(" • ", new[] { "zapret", "xray", "sing-box" }.Select(n => {
        // Only IOException, which includes a missing file or folder, becomes "missing"; a
        // malformed file or absent version property still throws out of Versions.
        try { using var document = JsonDocument.Parse(File.ReadAllText(Path.Combine(Root, "engines", n, "release.json"))); return n + " " + document.RootElement.GetProperty("version").GetString(); }
        catch (IOException) { return n + " missing"; }
    }));
}
