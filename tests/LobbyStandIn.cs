using System.Diagnostics;
using System.Net;
using System.Net.Sockets;

namespace SwtorLauncher.Tests;

/// <summary>The lobby stand-in from stubs/lobby, started on a free loopback port for a test.</summary>
public class LobbyStandIn : IDisposable
{
    public static readonly string Root = FindRoot(AppContext.BaseDirectory);
    public static readonly string Game = Path.Combine(Root, "stubs", "lobby", "game");
    public static readonly string Client = Path.Combine(Root, "stubs", "client", "bin", Configuration, "net48", "client.exe");

    private static string Configuration => new DirectoryInfo(AppContext.BaseDirectory).Parent!.Name;

    private readonly Process _process;
    public string Url { get; }

    /// <summary>Starts the stand-in serving the sample game files; <paramref name="args"/> adds to
    /// its command line.</summary>
    public LobbyStandIn(string scheme = "http", params string[] args)
    {
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        Url = $"{scheme}://127.0.0.1:{((IPEndPoint)probe.LocalEndpoint).Port}";
        probe.Stop();
        var lobby = Path.Combine(Root, "stubs", "lobby", "bin", Configuration, "net10.0", "lobby.dll");
        var start = new ProcessStartInfo("dotnet") { UseShellExecute = false, RedirectStandardOutput = true };
        foreach (var a in new[] { lobby, "--urls", Url, "--game", Game }.Concat(args)) start.ArgumentList.Add(a);
        var listening = new TaskCompletionSource<bool>();
        _process = new Process { StartInfo = start };
        // TrySetResult ignores any later matching lines once the first has signalled.
        _process.OutputDataReceived += (_, e) => { if (e.Data?.Contains("Now listening on") == true) listening.TrySetResult(true); };
        _process.Start();
        // Output events fire only after asynchronous reading begins.
        _process.BeginOutputReadLine();
        // The process is killed before throwing, because the caller never gets an instance to
        // dispose.
        if (!listening.Task.Wait(TimeSpan.FromSeconds(60))) { Dispose(); throw new TimeoutException("The lobby stand-in did not start."); }
    }

    public Settings Settings(string pinned = "") => new() { LobbyUrl = Url, RequireHttps = Url.StartsWith("https"), PinnedCertificateSha256 = pinned };

    /// <summary>A client signed in to a new account.</summary>
    public async Task<LobbyClient> SignedInAsync()
    {
        var lobby = new LobbyClient(Settings());
        // Eight hex characters of a new Guid give each call a fresh account name.
        await lobby.RegisterAsync("player" + Guid.NewGuid().ToString("N")[..8], "pass", default);
        return lobby;
    }

    public void Dispose()
    {
        // Kill throws InvalidOperationException if the process has already exited; it is ignored
        // so cleanup continues.
        try { _process.Kill(); } catch (InvalidOperationException) { }
        _process.WaitForExit();
        _process.Dispose();
    }

    /// <summary>
    /// Trimming the trailing separator makes GetDirectoryName step up one level.
    /// </summary>
    private static string FindRoot(string dir) =>
        File.Exists(Path.Combine(dir, "launcher.slnx")) ? dir : FindRoot(Path.GetDirectoryName(dir.TrimEnd(Path.DirectorySeparatorChar))!);
}

/// <summary>The stand-in serving the client stand-in as its patched client.</summary>
public sealed class LobbyWithClient() : LobbyStandIn("http", "--client", Client);
