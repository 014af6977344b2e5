namespace SwtorLauncher.Tests;

public class LobbyClientTests(LobbyWithClient lobby) : IClassFixture<LobbyWithClient>
{
    [Fact]
    public async Task Info_DescribesTheLobbyAndItsManifest()
    {
        // A client that has not signed in can still read the lobby info.
        using var client = new LobbyClient(lobby.Settings());
        var info = await client.InfoAsync();
        Assert.Equal("Lobby stand-in", info.ServerName);
        Assert.False(info.Https);
        Assert.True(info.ManifestReady);
        Assert.Equal(64, info.ManifestId!.Length);
        Assert.Equal(4, info.FileCount);
    }

    [Fact]
    public async Task CreatedAccount_SignsIn_AndSignsOut()
    {
        using var first = new LobbyClient(lobby.Settings());
        // Registering also signs the client in.
        var created = await first.RegisterAsync("ann", "pw1", default);
        Assert.NotNull(first.SessionToken);

        using var second = new LobbyClient(lobby.Settings());
        var signedIn = await second.LoginAsync("ann", "pw1", default);
        Assert.Equal(created, signedIn);

        await second.LogoutAsync();
        Assert.Null(second.SessionToken);
        // "ANN" clashes with "ann", so account names are compared without regard to case.
        var taken = await Assert.ThrowsAsync<LobbyException>(() => second.RegisterAsync("ANN", "x", default));
        Assert.Equal(409, taken.Status);
    }

    [Fact]
    public async Task WrongPassword_ReachesTheCallerWithTheLobbysMessage()
    {
        using var client = new LobbyClient(lobby.Settings());
        await client.RegisterAsync("bob", "right", default);
        await client.LogoutAsync();
        // On 401 the lobby's own message becomes the exception message, and no session is kept.
        var e = await Assert.ThrowsAsync<LobbyException>(() => client.LoginAsync("bob", "wrong", default));
        Assert.Equal(401, e.Status);
        Assert.Equal("Wrong username or password.", e.Message);
        Assert.Null(client.SessionToken);
        // Listing shards needs a session.
        Assert.Equal(401, (await Assert.ThrowsAsync<LobbyException>(() => client.ShardsAsync(default))).Status);
    }

    [Fact]
    public async Task Shards_ListTheServers_AndRememberTheLastPlayed()
    {
        using var client = await lobby.SignedInAsync();
        var list = await client.ShardsAsync(default);
        Assert.Null(list.LastShard);
        Assert.Equal(3, list.Shards.Count);
        // Exactly one of the three shards is locked; a handoff to it is refused with 403.
        var locked = Assert.Single(list.Shards, s => s.Locked);

        var manifest = await client.ManifestAsync(default);
        await client.HandoffAsync(manifest.ManifestId, "borealis", "fr-fr", default);
        // A successful handoff records its shard as the last played.
        Assert.Equal("borealis", (await client.ShardsAsync(default)).LastShard);
        var refused = await Assert.ThrowsAsync<LobbyException>(() => client.HandoffAsync(manifest.ManifestId, locked.Instance, "en-us", default));
        Assert.Equal(403, refused.Status);
    }

    [Fact]
    public async Task Handoff_ForAStaleManifest_Is409()
    {
        using var client = await lobby.SignedInAsync();
        var e = await Assert.ThrowsAsync<LobbyException>(() => client.HandoffAsync(new string('0', 64), "aurora", "en-us", default));
        Assert.Equal(409, e.Status);
    }

    [Fact]
    public async Task UrlThatSettingsRefuse_OrALobbyThatIsGone()
    {
        // Plain http is refused when HTTPS is required, and ftp is refused either way.
        Assert.Throws<LobbyException>(() => new LobbyClient(new Settings { LobbyUrl = lobby.Url, RequireHttps = true }));
        Assert.Throws<LobbyException>(() => new LobbyClient(new Settings { LobbyUrl = "ftp://127.0.0.1/", RequireHttps = false }));

        // Signing out never fails, even with no lobby to tell.
        using var gone = new LobbyClient(new Settings { LobbyUrl = "http://127.0.0.1:9/", RequireHttps = false }) { SessionToken = "t" };
        // Logout clears the token even when the request fails.
        await gone.LogoutAsync();
        Assert.Null(gone.SessionToken);
        // Other calls let the connection failure through as HttpRequestException.
        await Assert.ThrowsAsync<HttpRequestException>(() => gone.InfoAsync());
    }

    [Fact]
    public async Task UntrustedCertificate_IsRefused_ThenAcceptedOncePinned()
    {
        using var tls = new LobbyStandIn("https");
        using var refused = new LobbyClient(tls.Settings());
        var e = await Assert.ThrowsAsync<UntrustedCertificateException>(() => refused.InfoAsync());
        Assert.Equal("CN=lobby stand-in", e.Subject);

        // The pin is passed lowercased, so matching must not depend on the case the exception
        // reports.
        using var pinned = new LobbyClient(tls.Settings(pinned: e.Sha256.ToLowerInvariant()));
        Assert.True((await pinned.InfoAsync()).Https);
    }
}
