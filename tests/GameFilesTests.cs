namespace SwtorLauncher.Tests;

/// <summary>
/// xUnit builds a new instance per test, so each test gets its own empty install folder, while the
/// fixture's lobby process is shared by every test in the class.
/// </summary>
public class GameFilesTests(LobbyWithClient lobby) : IClassFixture<LobbyWithClient>, IDisposable
{
    private readonly string _install = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "install-" + Guid.NewGuid().ToString("N"))).FullName;
    private readonly List<string> _log = [];
    private readonly IProgress<ProgressInfo> _progress = new Progress<ProgressInfo>();

    public void Dispose() => Directory.Delete(_install, recursive: true);

    /// <summary>
    /// A new GameFiles on each access; only the install folder and the shared log carry state
    /// between calls.
    /// </summary>
    private GameFiles Files => new(_install, _log.Add);

    /// <summary>
    /// The manifest is fetched again on every verify, so the handoff later gets the id the lobby
    /// currently serves.
    /// </summary>
    private async Task<VerifyResult> VerifyAsync(LobbyClient client) =>
        await Files.VerifyAsync(GameFiles.Managed(await client.ManifestAsync(default)), full: true, 2, _progress, default);

    [Fact]
    public async Task Verify_FindsMissingFiles_AndRepairDownloadsThem()
    {
        using var client = await lobby.SignedInAsync();
        var missing = await VerifyAsync(client);
        Assert.Equal(4, missing.Bad.Count);

        // With an empty seed folder every file has to be downloaded.
        await Files.RepairAsync(client, missing.Bad, seedDir: "", 4, _progress, default);
        Assert.True((await VerifyAsync(client)).Ok);
    }

    [Fact]
    public async Task Repair_CopiesFromALocalSeed()
    {
        using var client = await lobby.SignedInAsync();
        var missing = await VerifyAsync(client);
        // Signed out, a download would fail: every file has to come from the seed.
        await client.LogoutAsync();
        await Files.RepairAsync(client, missing.Bad, LobbyStandIn.Game, 4, _progress, default);
        using var again = await lobby.SignedInAsync();
        Assert.True((await VerifyAsync(again)).Ok);
    }

    [Fact]
    public async Task Repair_OfADownloadThatDoesNotMatchTheManifest_Fails_AndLeavesNoPart()
    {
        using var client = await lobby.SignedInAsync();
        // Only the expected hash is replaced, so the bytes served for this file cannot pass the
        // check.
        var file = (await client.ManifestAsync(default)).Files[0] with { Sha256 = new string('0', 64) };
        await Assert.ThrowsAsync<IOException>(() => Files.RepairAsync(client, [file], "", 1, _progress, default));
        // A failed file is logged as "FAILED " followed by its path, and neither the target nor
        // its ".part" file may be left behind.
        Assert.Contains(_log, line => line.StartsWith("FAILED " + file.Path));
        Assert.False(File.Exists(Files.LocalPath(file.Path)));
        Assert.False(File.Exists(Files.LocalPath(file.Path) + ".part"));
    }

    [Fact]
    public async Task PatchedClient_IsFetched_AndPlayStartsItFromTheHandoff()
    {
        using var client = await lobby.SignedInAsync();
        var missing = await VerifyAsync(client);
        await Files.RepairAsync(client, missing.Bad, "", 4, _progress, default);
        // This returns true only because LobbyWithClient starts the lobby with "--client".
        Assert.True(await Files.FetchPatchedClientAsync(client, default));

        // The handoff needs the id of the current manifest; a stale one is refused with 409.
        var handoff = await client.HandoffAsync(missing.ManifestId, "aurora", "de-de", default);
        using (var game = GameLauncher.Start(handoff, _install))
            Assert.True(game.WaitForExit(60_000));

        var folder = Path.GetDirectoryName(Files.LocalPath(GameFiles.PatchedClient))!;
        // The assertions expect the first line to be the working folder and the rest the arguments
        // exactly as passed.
        var run = File.ReadAllLines(Path.Combine(folder, "client-run.txt"));
        Assert.Equal(folder, run[0]);
        Assert.Equal(handoff.Arguments, run.Skip(1));
        Assert.Contains(handoff.GameToken, run);
        // Not an interpolated string: the placeholders must stay literal in the written file.
        Assert.Contains("@:${port}:${instance}", File.ReadAllText(Path.Combine(folder, "swtor_emu.icb")));
    }

    [Fact]
    public async Task PatchedClient_FromALobbyWithNone_IsNotFetched()
    {
        // A separate lobby started without "--client", stopped when the test ends.
        using var bare = new LobbyStandIn();
        using var client = await bare.SignedInAsync();
        Assert.False(await Files.FetchPatchedClientAsync(client, default));
        Assert.False(GameFiles.HasPatchedClient(_install));
    }
}
