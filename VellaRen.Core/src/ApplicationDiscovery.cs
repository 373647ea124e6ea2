/*
 * Finds the installed or running executable paths for each selected service, on a thread-pool
 * task. For every process name a service lists, it reads the file paths of matching running
 * processes and the App Paths registry entries. It then gathers candidate folders from fixed
 * per-service locations, Uninstall entries and package repository entries, and probes each folder
 * two levels deep. All candidates pass IsServiceExecutable and collect in one case-insensitive set
 * per service, keyed by service Id in the result.
 */
using System.ComponentModel;
using System.Diagnostics;
using Microsoft.Win32;

namespace VellaRen.Core;

public static class ApplicationDiscovery
{
    /// <summary>
    /// Browser executables are rejected even when a service lists one among its process names, so a
    /// service reached through a browser never resolves to the browser itself.
    /// </summary>
    private static readonly string[] Browsers = ["chrome.exe", "msedge.exe", "firefox.exe", "brave.exe", "opera.exe", "msedgewebview2.exe"];

    /// <summary>
    /// Only the file name is compared, ignoring case, so C:\Apps\Discord.EXE matches a listed
    /// "discord.exe" whatever its folder.
    /// </summary>
    public static bool IsServiceExecutable(ServiceSpec service, string path) =>
        !Browsers.Contains(Path.GetFileName(path), StringComparer.OrdinalIgnoreCase) &&
        service.ProcessNames.Contains(Path.GetFileName(path), StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Cancellation is checked once per service and once per probed folder; a cancelled token ends
    /// the task with OperationCanceledException and no partial result. A selected service with no
    /// matches still gets an empty array.
    /// </summary>
    public static Task<Dictionary<string, string[]>> ResolveAsync(string[] ids, CancellationToken ct) => Task.Run(() =>
    {
        var result = new Dictionary<string, string[]>();
        foreach (var service in Services.Selected(ids))
        {
            ct.ThrowIfCancellationRequested();
            // The set ignores case, so the same executable found through a running process, the
            // registry and a folder scan is kept once.
            var paths = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

            foreach (var process in service.ProcessNames)
            {
                // GetProcessesByName expects the name without ".exe", hence the stripped
                // extension.
                foreach (var running in Process.GetProcessesByName(Path.GetFileNameWithoutExtension(process)))
                {
                    using var _ = running;
                    try
                    {
                        // Reading MainModule can fail for processes of another bitness or higher
                        // privilege, or ones that exit meanwhile; such processes are skipped
                        // rather than failing the scan.
                        if (running.MainModule?.FileName is { } path && IsServiceExecutable(service, path))
                        {
                            paths.Add(path);
                        }
                    }
                    catch (Exception ex) when (ex is Win32Exception or InvalidOperationException) { }
                }

                // Each process name is looked up under both hives and both registry views, giving
                // four lookups per name.
                foreach (var hive in new[] { RegistryHive.CurrentUser, RegistryHive.LocalMachine })
                {
                    foreach (var view in new[] { RegistryView.Registry64, RegistryView.Registry32 })
                    {
                        try
                        {
                            using var root = RegistryKey.OpenBaseKey(hive, view);
                            using var key = root.OpenSubKey($@"Software\Microsoft\Windows\CurrentVersion\App Paths\{process}");
                            // The default value holds the executable path and may be wrapped in
                            // quotes, which are trimmed before the file check.
                            if (key?.GetValue("") as string is { Length: > 0 } path)
                            {
                                AddExecutable(path.Trim('"'));
                            }
                        }
                        catch (Exception ex) when (ex is UnauthorizedAccessException or System.Security.SecurityException or IOException) { }
                    }
                }
            }

            var roots = new List<string>();
            var local = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
            // Known per-user install folders for some service ids; any other id starts with no
            // fixed folders.
            roots.AddRange(service.Id switch
            {
                "discord" => [Path.Combine(local, "Discord"), Path.Combine(local, "DiscordPTB"), Path.Combine(local, "DiscordCanary")],
                "spotify" => [Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Spotify"), Path.Combine(local, "Spotify")],
                "youtube" => [Path.Combine(local, "Programs", "youtube-music"), Path.Combine(local, "Programs", "youtube-music-desktop-app"), Path.Combine(local, "Programs", "YouTube Music"), Path.Combine(local, "Programs", "ytmdesktop")],
                "soundcloud" => [Path.Combine(local, "Programs", "SoundCloud"), Path.Combine(local, "SoundCloud")],
                "twitch" => [Path.Combine(local, "Programs", "Twitch"), Path.Combine(local, "Twitch")],
                "kick" => [Path.Combine(local, "Programs", "Kick"), Path.Combine(local, "Kick")],
                _ => []
            });

            foreach (var hive in new[] { RegistryHive.CurrentUser, RegistryHive.LocalMachine })
            {
                foreach (var view in new[] { RegistryView.Registry64, RegistryView.Registry32 })
                {
                    try
                    {
                        using var root = RegistryKey.OpenBaseKey(hive, view);
                        using var uninstall = root.OpenSubKey(@"Software\Microsoft\Windows\CurrentVersion\Uninstall");
                        if (uninstall is null)
                        {
                            continue;
                        }
                        foreach (var name in uninstall.GetSubKeyNames())
                        {
                            using var item = uninstall.OpenSubKey(name);
                            // An entry counts only if its DisplayName starts with the service
                            // name, ignoring case: with a name of "Discord", "Discord PTB" matches
                            // but "My Discord Tool" does not.
                            if (item?.GetValue("DisplayName") as string is not { } displayName || !displayName.StartsWith(service.Name, StringComparison.OrdinalIgnoreCase))
                            {
                                continue;
                            }
                            // Relative or empty InstallLocation values are ignored, so the scan
                            // never depends on the current directory.
                            if (item?.GetValue("InstallLocation") as string is { Length: > 0 } folder && Path.IsPathFullyQualified(folder))
                            {
                                roots.Add(folder);
                            }
                        }
                    }
                    catch (Exception ex) when (ex is UnauthorizedAccessException or System.Security.SecurityException or IOException) { }
                }
            }

            try
            {
                using var packages = Registry.CurrentUser.OpenSubKey(@"Software\Classes\Local Settings\Software\Microsoft\Windows\CurrentVersion\AppModel\Repository\Packages");
                if (packages is not null)
                {
                    // Package entries are matched when the service name appears anywhere in the
                    // key name, not only at its start.
                    foreach (var name in packages.GetSubKeyNames().Where(n => n.Contains(service.Name, StringComparison.OrdinalIgnoreCase)))
                    {
                        using var package = packages.OpenSubKey(name);
                        if (package?.GetValue("PackageRootFolder") as string is { Length: > 0 } root)
                        {
                            roots.Add(root);
                        }
                    }
                }
            }
            catch (Exception ex) when (ex is UnauthorizedAccessException or System.Security.SecurityException or IOException) { }

            foreach (var root in roots)
            {
                // Depth 2 probes the root and two levels below it, so a layout such as
                // Discord\app-1.0\Discord.exe is found.
                AddExecutables(root, 2);
            }
            result[service.Id] = paths.ToArray();

            // Candidates must exist and pass the name filter; they are stored as full paths.
            void AddExecutable(string path)
            {
                if (File.Exists(path) && IsServiceExecutable(service, path))
                {
                    paths.Add(Path.GetFullPath(path));
                }
            }

            void AddExecutables(string folder, int depth)
            {
                ct.ThrowIfCancellationRequested();
                if (!Directory.Exists(folder))
                {
                    return;
                }
                try
                {
                    foreach (var process in service.ProcessNames)
                    {
                        AddExecutable(Path.Combine(folder, process));
                    }
                    if (depth > 0)
                    {
                        // At most 80 subfolders are visited per folder, which bounds the scan in
                        // large directories.
                        foreach (var child in Directory.EnumerateDirectories(folder).Take(80))
                        {
                            AddExecutables(child, depth - 1);
                        }
                    }
                }
                catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
            }
        }
        return result;
    }, ct);
}
