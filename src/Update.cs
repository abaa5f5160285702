using System.Diagnostics;
using System.IO.Compression;
using System.Runtime.InteropServices;
using System.Text.Json.Nodes;
using Microsoft.Win32;

namespace Alletia;

/// <summary>
/// The program's own files: libmpv and ffmpeg next to it or in its data folder
/// (%LOCALAPPDATA%\ALLETIA), new versions of the exe, and installing the loose exe as an app.
/// </summary>
internal static class Update
{
    const string ManifestUrl = "https://updates.example/alletia/latest.json";
    const string FfmpegUrl = "https://updates.example/alletia/ffmpeg-win64.zip";
    static readonly HttpClient Http = new() { Timeout = TimeSpan.FromMinutes(10) };

    static readonly string Data = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "ALLETIA");
    static readonly string InstallDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Programs", "ALLETIA");
    // A new exe waits here until it replaces the running one.
    static readonly string Staged = Path.Combine(Data, "update", "ALLETIA.exe");
    static string Exe => Environment.ProcessPath ?? Path.Combine(AppContext.BaseDirectory, "ALLETIA.exe");

    public static Version Current { get; } = typeof(Update).Assembly.GetName().Version ?? new Version(1, 0, 0);
    public static string FfmpegFile { get; } = Path.Combine(Data, "ffmpeg.exe");
    public static bool Installed => string.Equals(Path.GetDirectoryName(Exe), InstallDir, StringComparison.OrdinalIgnoreCase);

    static bool mpvResolverSet;
    static readonly object gate = new();
    static Task? ffmpeg;
    static JsonObject? last;

    /// <summary>
    /// libmpv-2.dll is looked for in the program's folder, then in the data folder. The resolver
    /// can be set only once and before the first call into libmpv, so Main calls this first.
    /// </summary>
    public static void UseMpv()
    {
        if (mpvResolverSet) return;
        mpvResolverSet = true;
        try
        {
            // Mpv is in this same assembly.
            NativeLibrary.SetDllImportResolver(typeof(Update).Assembly, (name, asm, path) =>
            {
                if (name != "libmpv-2.dll") return IntPtr.Zero;
                foreach (var dir in new[] { AppContext.BaseDirectory, Data })
                    if (NativeLibrary.TryLoad(Path.Combine(dir, name), out var h)) return h;
                return IntPtr.Zero;   // de gewone zoekvolgorde van Windows
            });
        }
        catch { }
    }

    /// <summary>
    /// Fetches ffmpeg once (a zip with ffmpeg.exe, or the exe itself); callers that ask while it
    /// downloads share the download. Throws when it fails, and a later call tries again.
    /// </summary>
    public static Task GetFfmpeg()
    {
        lock (gate)
        {
            if (ffmpeg == null || ffmpeg.IsFaulted || ffmpeg.IsCompleted && !File.Exists(FfmpegFile)) ffmpeg = Fetch();
            return ffmpeg;
        }

        static async Task Fetch()
        {
            Directory.CreateDirectory(Data);
            var tmp = FfmpegFile + ".download";
            await Download(FfmpegUrl, tmp).ConfigureAwait(false);
            if (IsZip(tmp))
            {
                using (var zip = ZipFile.OpenRead(tmp))
                {
                    var e = zip.Entries.FirstOrDefault(x => x.Name.Equals("ffmpeg.exe", StringComparison.OrdinalIgnoreCase))
                        ?? throw new InvalidDataException("ffmpeg.exe ontbreekt in het pakket");
                    e.ExtractToFile(FfmpegFile + ".tmp", true);
                }
                File.Delete(tmp);
                tmp = FfmpegFile + ".tmp";
            }
            File.Move(tmp, FfmpegFile, true);
        }
    }

    /// <summary>
    /// The manifest {"version","exe","msi",…} of a newer version, or null when there is none or
    /// the check fails. A newer exe is downloaded right away, so it is ready to install on close.
    /// </summary>
    public static async Task<JsonObject?> CheckAsync()
    {
        try
        {
            foreach (var old in Directory.GetFiles(Path.GetDirectoryName(Exe)!, "*.old"))
                try { File.Delete(old); } catch { }
            using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(15));
            var m = JsonNode.Parse(await Http.GetStringAsync(ManifestUrl, cts.Token).ConfigureAwait(false))!.AsObject();
            if (Version.Parse((string)m["version"]!) <= Current) return null;
            last = m;
            if (StagedVersion != Version.Parse((string)m["version"]!))
                try { await Stage(m).ConfigureAwait(false); } catch { }
            return m;
        }
        catch { return null; }
    }

    /// <summary>
    /// Puts the new exe in place of the running one (renaming a running exe is allowed) and, when
    /// asked, starts it and ends this one. With a downloaded exe the files are swapped before the
    /// first await, because the close handler does not wait for it.
    /// </summary>
    public static async Task<bool> Apply(bool restart)
    {
        try
        {
            if (!(StagedVersion > Current))
            {
                if (!restart) return false;
                var m = last ?? await CheckAsync().ConfigureAwait(false);
                if (m == null) return false;
                if (!(StagedVersion > Current)) await Stage(m).ConfigureAwait(false);
            }
            var exe = Exe;
            File.Move(exe, exe + ".old", true);
            try { File.Move(Staged, exe); }
            catch { File.Move(exe + ".old", exe); throw; }
            if (restart) Restart(exe);
            return true;
        }
        catch { return false; }
    }

    /// <summary>
    /// Installs the loose exe as an app for this user: a copy under %LOCALAPPDATA%\Programs,
    /// shortcuts in Start and on the desktop, an entry under Apps (with uninstall), then the copy
    /// starts and this one ends. Settings stay where they are (%APPDATA%\ALLETIA).
    /// </summary>
    public static bool Install()
    {
        try
        {
            Directory.CreateDirectory(InstallDir);
            var exe = Path.Combine(InstallDir, "ALLETIA.exe");
            File.Copy(Exe, exe, true);

            string[] links = [Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Programs), "ALLETIA.lnk"),
                              Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory), "ALLETIA.lnk")];
            dynamic shell = Activator.CreateInstance(Type.GetTypeFromProgID("WScript.Shell")!)!;
            foreach (var file in links)
            {
                var link = shell.CreateShortcut(file);
                link.TargetPath = exe;
                link.WorkingDirectory = InstallDir;
                link.IconLocation = exe + ",0";
                link.Save();
            }

            using (var key = Registry.CurrentUser.CreateSubKey(@"Software\Microsoft\Windows\CurrentVersion\Uninstall\ALLETIA"))
            {
                key.SetValue("DisplayName", "ALLETIA");
                key.SetValue("DisplayVersion", Current.ToString(3));
                key.SetValue("Publisher", "ALLETIA");
                key.SetValue("InstallLocation", InstallDir);
                key.SetValue("DisplayIcon", exe + ",0");
                // Removes the shortcuts, this entry and the folder; the settings stay.
                key.SetValue("UninstallString", $"cmd.exe /c \"del \"{links[0]}\" \"{links[1]}\" & " +
                    $"reg delete HKCU\\Software\\Microsoft\\Windows\\CurrentVersion\\Uninstall\\ALLETIA /f & rmdir /s /q \"{InstallDir}\"\"");
                key.SetValue("NoModify", 1);
                key.SetValue("NoRepair", 1);
            }
            Restart(exe);
            return true;
        }
        catch { return false; }
    }

    /// <summary>
    /// Downloads the installer package of the newer version and starts it; throws when there is
    /// none or it cannot be fetched or started.
    /// </summary>
    public static async Task InstallMsi()
    {
        var m = last ?? await CheckAsync().ConfigureAwait(false) ?? throw new InvalidOperationException("Er is geen nieuwere versie.");
        var file = Path.Combine(Path.GetTempPath(), $"ALLETIA-{m["version"]}.msi");
        await Download((string)m["msi"]!, file).ConfigureAwait(false);
        Process.Start(new ProcessStartInfo("msiexec", $"/i \"{file}\" /passive") { UseShellExecute = false });
    }

    // The version of the downloaded exe, or null when none waits.
    public static Version? StagedVersion =>
        File.Exists(Staged) && File.Exists(Staged + ".version") ? Version.Parse(File.ReadAllText(Staged + ".version")) : null;

    static async Task Stage(JsonObject m)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(Staged)!);
        File.Delete(Staged);
        await Download((string)m["exe"]!, Staged + ".tmp").ConfigureAwait(false);
        File.Move(Staged + ".tmp", Staged, true);
        File.WriteAllText(Staged + ".version", (string)m["version"]!);
    }

    static async Task Download(string url, string file)
    {
        using var r = await Http.GetAsync(url, HttpCompletionOption.ResponseHeadersRead).ConfigureAwait(false);
        r.EnsureSuccessStatusCode();
        await using var f = File.Create(file);
        await r.Content.CopyToAsync(f).ConfigureAwait(false);
    }

    static bool IsZip(string file)
    {
        using var f = File.OpenRead(file);
        return f.ReadByte() == 'P' && f.ReadByte() == 'K';
    }

    // Starts the new exe and ends this one shortly after, so the caller can still say so.
    static void Restart(string exe)
    {
        Process.Start(new ProcessStartInfo(exe) { UseShellExecute = true });
        _ = Task.Delay(1500).ContinueWith(_ => Environment.Exit(0));
    }
}
