/*
 * Runs the built launcher end to end against the local update server and checks what it leaves
 * under a fresh temporary HOME. Each test calls Serve first, which starts the server on a free
 * loopback port for a given version and game folder and records its address in origin. Run then
 * starts the launcher under mono, pointed at that address. Calling Serve again kills the old
 * server and rebuilds the site for the new version. Dispose stops the server and deletes both
 * temporary folders.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;

// Drives the built launcher under mono against the update server's stand-in, with a fresh HOME.
public sealed class LauncherTests : IDisposable
{
    /// <summary>
    /// Four levels above the test output folder, where src and stubs are built.
    /// </summary>
    private static readonly string Root = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "../../../../"));
    private static readonly string Built = Path.Combine(Root, "src/bin/Debug/net48/GoneBonkingLauncher.exe");
    private static readonly string GameBuild = Path.Combine(Root, "stubs/Game/bin/Debug/net48");
    private readonly string home = Directory.CreateTempSubdirectory().FullName;
    private readonly string site = Directory.CreateTempSubdirectory().FullName;
    private string Data => Path.Combine(home, ".local/share/GoneBonking");
    private string Game => Path.Combine(Data, "Game");
    private string Version => File.ReadAllText(Path.Combine(Data, "version.txt"));
    private string Manifest => Path.Combine(site, "windows/latest.json");
    /// <summary>
    /// Empty until Serve runs, so Run must come after Serve.
    /// </summary>
    private string origin = "";
    private Process? server;

    private void Serve(string version, string game)
    {
        server?.Kill();
        // Port 0 lets the system pick a free loopback port. The listener is stopped at once so the
        // server process can bind that port.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        origin = $"http://127.0.0.1:{port}/";
        server = Process.Start(new ProcessStartInfo("dotnet") { ArgumentList = { Path.Combine(Root, "stubs/UpdateServer/bin/Debug/net10.0/UpdateServer.dll"), port.ToString(), site, game, version }, RedirectStandardOutput = true })!;
        // Blocks until the server prints its first line, which happens only after the zip and
        // latest.json are written and listening has started.
        server.StandardOutput.ReadLine();
    }

    // Runs a launcher; where it should fail, presses Return on its error box until it exits.
    private void Run(string exe, bool fails = false)
    {
        // HOME is redirected so the install lands under Data, and LAUNCHER_ORIGIN carries the
        // address Serve picked.
        var info = new ProcessStartInfo("mono", $"\"{exe}\"") { Environment = { ["HOME"] = home, ["LAUNCHER_ORIGIN"] = origin } };
        using var launcher = Process.Start(info)!;
        if (fails)
        {
            // --sync makes xdotool wait for a window with this title and print its id, and timeout
            // caps that wait at 60 seconds.
            using var search = Process.Start(new ProcessStartInfo("timeout", "60 xdotool search --sync --name \"Gone Bonking Launcher\"") { RedirectStandardOutput = true })!;
            var box = search.StandardOutput.ReadLine();
            // Presses Return once a second, up to 30 times, until the launcher exits.
            for (var i = 0; i < 30 && !launcher.WaitForExit(1000); i++) Process.Start("xdotool", $"key --window {box} Return").WaitForExit();
        }
        var closed = launcher.WaitForExit(60000);
        // A launcher still running after 60 seconds is killed before the assert fails.
        if (!closed) launcher.Kill();
        Assert.True(closed, "the launcher didn't close");
    }

    // The game starts after the launcher has closed, so its log is awaited.
    private void AssertStarted(int times)
    {
        var log = Path.Combine(Game, "started.log");
        // Polls every 100 ms, up to 300 times, about 30 seconds. Because the check is for
        // equality, extra starts fail too.
        for (var i = 0; i < 300 && (!File.Exists(log) || File.ReadAllLines(log).Length < times); i++) Thread.Sleep(100);
        Assert.Equal(times, File.ReadAllLines(log).Length);
    }

    private void AssertNoLeftovers()
    {
        foreach (var name in new[] { "update.zip", "Game.new", "Game.ready", "Game.previous" })
            Assert.False(Path.Exists(Path.Combine(Data, name)), name + " left");
    }

    [Fact]
    public void FirstStartInstallsAndStartsTheGame()
    {
        Serve("1.0", GameBuild);
        Run(Built);
        Assert.True(File.Exists(Path.Combine(Game, "Gone Bonking.exe")));
        Assert.Equal("1.0", Version);
        // The launcher copies itself into Data byte for byte, and later tests run that copy.
        Assert.Equal(File.ReadAllBytes(Built), File.ReadAllBytes(Path.Combine(Data, "GoneBonkingLauncher.exe")));
        AssertStarted(1);
        AssertNoLeftovers();
    }

    [Fact]
    public void NewerVersionReplacesTheInstall()
    {
        Serve("1.0", GameBuild);
        Run(Built);
        AssertStarted(1);
        Serve("1.1", GameBuild);
        Run(Built);
        Assert.Equal("1.1", Version);
        // The update replaced the Game folder, so its log starts over at one line.
        AssertStarted(1);
        AssertNoLeftovers();
    }

    [Fact]
    public void UpToDateStartDownloadsNothingAndMissingGameReinstalls()
    {
        Serve("1.0", GameBuild);
        Run(Built);
        AssertStarted(1);
        var zip = Path.Combine(site, "windows/build-1.0.zip");
        // With the zip gone any download would fail, so starting proves nothing was fetched. The
        // kept Game folder's log then reaches 2.
        File.Move(zip, zip + ".away");
        Run(Path.Combine(Data, "GoneBonkingLauncher.exe"));
        AssertStarted(2);
        File.Move(zip + ".away", zip);
        File.Delete(Path.Combine(Game, "Gone Bonking.exe"));
        Run(Path.Combine(Data, "GoneBonkingLauncher.exe"));
        Assert.True(File.Exists(Path.Combine(Game, "Gone Bonking.exe")));
        // The reinstall writes a fresh Game folder, so its log holds one start.
        AssertStarted(1);
    }

    [Fact]
    public void FailedUpdatesLeaveTheInstallAsItWas()
    {
        Serve("1.0", GameBuild);
        // The manifest points at an identical zip outside windows/, which must make the first
        // install fail without creating Game or version.txt.
        Directory.CreateDirectory(Path.Combine(site, "other"));
        File.Copy(Path.Combine(site, "windows/build-1.0.zip"), Path.Combine(site, "other/build-1.0.zip"));
        File.WriteAllText(Manifest, File.ReadAllText(Manifest).Replace("\"windows/", "\"other/"));
        Run(Built, fails: true);
        Assert.False(Directory.Exists(Game));
        Assert.False(File.Exists(Path.Combine(Data, "version.txt")));

        Serve("1.0", GameBuild);
        Run(Built);
        AssertStarted(1);
        Serve("1.1", GameBuild);
        // Bytes appended after hashing no longer match the sha256 and size in latest.json.
        File.AppendAllText(Path.Combine(site, "windows/build-1.1.zip"), "corrupt");
        Run(Built, fails: true);
        Assert.Equal("1.0", Version);
        AssertStarted(1);
        AssertNoLeftovers();

        // A build with no game executable must be refused, leaving 1.0 in place.
        var empty = Directory.CreateDirectory(Path.Combine(home, "empty")).FullName;
        File.WriteAllText(Path.Combine(empty, "readme.txt"), "no game here");
        Serve("1.1", empty);
        Run(Built, fails: true);
        Assert.Equal("1.0", Version);
        Assert.True(File.Exists(Path.Combine(Game, "Gone Bonking.exe")));
        AssertNoLeftovers();
    }

    public void Dispose()
    {
        server?.Kill();
        Directory.Delete(home, true);
        Directory.Delete(site, true);
    }
}
