/*
 * Checks a remote JSON manifest for the latest Windows build, and when the installed version
 * differs or the executable is missing, downloads and verifies the zip and swaps it into a
 * per-user folder. It then copies the launcher there, adds a Start menu shortcut and starts the
 * game. Main runs this work from the dialog's Shown handler, so the message loop is already
 * running when progress is reported. Any failure becomes a message box, and the dialog closes
 * either way.
 */
using System.Diagnostics;
using System.IO.Compression;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;

internal static class Program
{
    /// <summary>
    /// Origin needs a trailing slash, because ManifestUrl and Download both append relative paths
    /// to it.
    /// </summary>
    private static readonly string Origin = Environment.GetEnvironmentVariable("LAUNCHER_ORIGIN") ?? "https://downloads.launcher.example/";
    private static readonly string ManifestUrl = Origin + "windows/latest.json";
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromMinutes(20) };

    [STAThread]
    private static void Main()
    {
        Application.EnableVisualStyles();
        var progress = new ProgressDialog("Checking for updates…");
        // Shown fires once the message loop is running. Awaiting here keeps that loop free to
        // repaint, and closing the dialog in finally ends Application.Run.
        progress.Shown += async (_, _) =>
        {
            try { await InstallAndLaunch(progress); }
            catch (Exception ex) { MessageBox.Show("Gone Bonking couldn't update or start.\n\n" + ex.Message, "Gone Bonking Launcher", MessageBoxButtons.OK, MessageBoxIcon.Error); }
            finally { progress.Close(); }
        };
        Application.Run(progress);
    }

    private static async Task InstallAndLaunch(ProgressDialog progress)
    {
        var root = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "GoneBonking");
        var game = Path.Combine(root, "Game");
        Directory.CreateDirectory(root);
        var manifest = await Http.GetFromJsonAsync<Build>(ManifestUrl) ?? throw new InvalidDataException("The update server returned no build information.");
        if (!IsValidManifest(manifest)) throw new InvalidDataException("The update information is invalid.");
        var versionFile = Path.Combine(root, "version.txt");
        // A missing version file yields an empty string, which never equals a manifest version
        // because IsValidManifest rejects blank ones, so a full install follows.
        var current = File.Exists(versionFile) ? File.ReadAllText(versionFile).Trim() : "";
        if (current != manifest.Version || !File.Exists(Path.Combine(game, "Gone Bonking.exe")))
        {
            progress.SetTitle("Downloading Gone Bonking " + manifest.Version + "…");
            var zipPath = Path.Combine(root, "update.zip");
            var stage = Path.Combine(root, "Game.new");
            var backup = Path.Combine(root, "Game.previous");
            try
            {
                await Download(manifest, zipPath, progress);
                if (Directory.Exists(stage)) Directory.Delete(stage, true);
                ZipFile.ExtractToDirectory(zipPath, stage);
                // The executable may sit anywhere in the archive, and the first match decides
                // which folder counts as the game.
                var extracted = Directory.GetFiles(stage, "Gone Bonking.exe", SearchOption.AllDirectories).FirstOrDefault()
                    ?? throw new InvalidDataException("The downloaded update doesn't contain the game executable.");
                var realGame = Path.GetDirectoryName(extracted)!;
                // If the zip wraps the game in a subfolder, for example Game.new\Build\, that
                // subfolder goes out to Game.ready and is renamed back to Game.new. This leaves
                // the executable at the top of the stage folder.
                if (!string.Equals(realGame, stage, StringComparison.OrdinalIgnoreCase))
                {
                    var moved = Path.Combine(root, "Game.ready");
                    if (Directory.Exists(moved)) Directory.Delete(moved, true);
                    Directory.Move(realGame, moved);
                    Directory.Delete(stage, true);
                    Directory.Move(moved, stage);
                }
                // The old install is moved aside before the new one moves in, and the version is
                // written last. A failure before that point keeps the old version number, so the
                // next run retries.
                if (Directory.Exists(backup)) Directory.Delete(backup, true);
                if (Directory.Exists(game)) Directory.Move(game, backup);
                Directory.Move(stage, game);
                File.WriteAllText(versionFile, manifest.Version);
                if (Directory.Exists(backup)) Directory.Delete(backup, true);
            }
            catch
            {
                // The game folder is missing only when the failure came after the old install was
                // moved aside, so the backup is put back in that case alone.
                if (!Directory.Exists(game) && Directory.Exists(backup)) Directory.Move(backup, game);
                throw;
            }
            finally
            {
                // Runs on success and failure alike. After a successful swap the stage folder has
                // already become the game folder.
                if (File.Exists(zipPath)) File.Delete(zipPath);
                if (Directory.Exists(stage)) Directory.Delete(stage, true);
            }
            progress.SetTitle("Starting Gone Bonking…");
        }
        var launcher = Path.Combine(root, "GoneBonkingLauncher.exe");
        var currentExe = Application.ExecutablePath;
        // The launcher copies itself into the install root unless it is already running from
        // there, so the shortcut targets a fixed path.
        if (!string.Equals(Path.GetFullPath(currentExe), Path.GetFullPath(launcher), StringComparison.OrdinalIgnoreCase)) File.Copy(currentExe, launcher, true);
        if (OperatingSystem.IsWindows()) CreateShortcut(launcher);
        Process.Start(new ProcessStartInfo(Path.Combine(game, "Gone Bonking.exe")) { WorkingDirectory = game, UseShellExecute = true });
    }

    /// <summary>
    /// The file must be a .zip under windows/, the hash must be 64 hex digits (a SHA-256 hex
    /// string), and the size must be positive.
    /// </summary>
    private static bool IsValidManifest(Build b) =>
        !string.IsNullOrWhiteSpace(b.Version) &&
        b.File.StartsWith("windows/", StringComparison.Ordinal) &&
        b.File.EndsWith(".zip", StringComparison.Ordinal) &&
        b.Sha256.Length == 64 &&
        b.Sha256.All(Uri.IsHexDigit) &&
        b.Size > 0;

    private static async Task Download(Build build, string destination, ProgressDialog progress)
    {
        // The relative file name is resolved against Origin, so "windows/a.zip" is fetched from
        // Origin followed by that path.
        var url = new Uri(new Uri(Origin), build.File);
        using var response = await Http.GetAsync(url, HttpCompletionOption.ResponseHeadersRead);
        response.EnsureSuccessStatusCode();
        using (var input = await response.Content.ReadAsStreamAsync())
        using (var output = File.Create(destination))
        {
            var buffer = new byte[128 * 1024];
            long total = 0; int read;
            while ((read = await input.ReadAsync(buffer)) > 0)
            {
                await output.WriteAsync(buffer.AsMemory(0, read));
                total += read;
                // Progress uses the manifest size, not the response headers.
                progress.Set(total, build.Size);
            }
        }
        // Hashing starts after the using block has closed the written file. A mismatch throws, and
        // the caller's finally deletes the zip.
        using var file = File.OpenRead(destination);
        var hash = Convert.ToHexString(await SHA256.HashDataAsync(file));
        if (!hash.Equals(build.Sha256, StringComparison.OrdinalIgnoreCase))
            throw new InvalidDataException("The downloaded update failed its integrity check. Please try again.");
    }

    private static void CreateShortcut(string launcher)
    {
        var programs = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.StartMenu), "Programs");
        Directory.CreateDirectory(programs);
        var shortcut = Path.Combine(programs, "Gone Bonking.lnk");
        // Late-bound COM shell object. If the ProgID is not registered, no shortcut is made and no
        // error is raised.
        var type = Type.GetTypeFromProgID("WScript.Shell");
        if (type is null) return;
        dynamic shell = Activator.CreateInstance(type)!;
        dynamic link = shell.CreateShortcut(shortcut);
        link.TargetPath = launcher;
        link.WorkingDirectory = Path.GetDirectoryName(launcher);
        link.Description = "Launch and update Gone Bonking";
        link.Save();
    }

    /// <summary>
    /// Empty defaults make a field missing from the JSON fail validation rather than stay null.
    /// </summary>
    private sealed class Build
    {
        [JsonPropertyName("version")] public string Version { get; set; } = "";
        [JsonPropertyName("file")] public string File { get; set; } = "";
        [JsonPropertyName("sha256")] public string Sha256 { get; set; } = "";
        [JsonPropertyName("size")] public long Size { get; set; }
    }
}

internal sealed class ProgressDialog : Form
{
    private readonly Label label = new() { AutoSize = true, Left = 18, Top = 18, Width = 360 };
    private readonly ProgressBar bar = new() { Left = 18, Top = 52, Width = 360, Height = 22, Style = ProgressBarStyle.Marquee };
    public ProgressDialog(string status)
    {
        Text = "Gone Bonking updater"; Width = 416; Height = 132; FormBorderStyle = FormBorderStyle.FixedDialog; MaximizeBox = false; MinimizeBox = false; StartPosition = FormStartPosition.CenterScreen;
        label.Text = status;
        Controls.Add(label); Controls.Add(bar);
    }
    public void Set(long current, long total)
    {
        // Download reports from an await continuation, so the call is re-posted to the UI thread
        // when needed.
        if (InvokeRequired) { BeginInvoke(new Action(() => Set(current, total))); return; }
        // Progress is scaled to thousandths. For example, 5 MB of 20 MB gives 250. Max avoids
        // division by zero, and the clamp covers downloads larger than the stated size.
        bar.Style = ProgressBarStyle.Continuous; bar.Maximum = 1000; bar.Value = (int)Math.Clamp(current * 1000 / Math.Max(1, total), 0, 1000);
        // Integer division shows whole megabytes, and Min keeps the shown count from passing the
        // total.
        label.Text = $"Downloading update… {Math.Min(current, total) / 1048576} / {total / 1048576} MB";
    }
    public void SetTitle(string title)
    {
        if (InvokeRequired) { BeginInvoke(new Action(() => SetTitle(title))); return; }
        // Phases with no measurable progress go back to the marquee style.
        label.Text = title; bar.Style = ProgressBarStyle.Marquee;
    }
}
