namespace SwtorLauncher;

/// <summary>One entry of the shard picker.</summary>
public sealed record Shard(
    string Instance,
    string Name,
    string Country,
    string Language,
    bool Locked,
    int Characters)
{
    /// <summary>
    /// This text is what the shard list shows, so locked shards get a visible marker. The plural
    /// follows the count, so 1 gives "1 character" while 0 and 2 give "0 characters" and "2
    /// characters".
    /// </summary>
    public override string ToString() =>
        $"{Name}{(Locked ? "  (locked)" : "")}  —  {Characters} character{(Characters == 1 ? "" : "s")}";
}

/// <summary>Result of resolving the player's shards. LastShard preselects the last-played one.</summary>
public sealed record ShardList(string? LastShard, List<Shard> Shards);

/// <summary>
/// One pinned game file: its path inside the bundle payload, its byte size, and its SHA-256.
/// Mirrors /v1/manifest's files[] entries.
/// </summary>
public sealed record ManifestFile(string Path, long Size, string Sha256);

/// <summary>
/// The pinned build the server ships. Mirrors /v1/manifest. ClientExe is the relative path of
/// swtor.exe inside the bundle; the full file list lets the launcher verify integrity.
/// </summary>
public sealed record Manifest(
    string ManifestId,
    int FileCount,
    long TotalBytes,
    string ClientExe,
    List<ManifestFile> Files);

/// <summary>
/// A registry value the launcher seeded so swtor.exe can find the install.
/// </summary>
public sealed record RegistryValue(string Key, string Name, string Value);

/// <summary>
/// The signed handoff envelope the resolver state machine delivers.
/// Launcher-internal: it never reaches swtor.exe. Arguments carries swtor.exe's ENTIRE command
/// line — a single array, because CommandLineToArgvW is what turns an argument into data; there is
/// no join-into-a-string helper, by design.
/// </summary>
public sealed record Handoff(
    string Username,
    string GameToken,
    long ExpiresAt,
    string Instance,
    string WorldName,
    string ClientExe,
    string WorkingDirectory,
    List<string> Arguments,
    RegistryValue Registry);

/// <summary>What the lobby says about itself and its pinned build. Mirrors /v1/info.</summary>
public sealed record ServerInfo(
    string ServerName,
    string? Motd,
    bool Https,
    bool Registration,
    bool ManifestReady,
    string? ManifestId,
    string? ManifestError,
    int FileCount,
    long TotalBytes);

/// <summary>The account a sign-in or registration opened a session for.</summary>
public sealed record LoginResult(string Username, long AccountId);
