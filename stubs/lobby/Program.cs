// STAND-IN: a plain replacement for the game's lobby server, so the launcher can be run and
// tested here. It serves the /v1 calls that the launcher's LobbyClient makes and nothing more:
// accounts and sessions live in memory, the manifest is computed from the game folder named by
// --game, /v1/client serves the file named by --client, and shards come from shards.json beside it.
//
//   dotnet run --project stubs/lobby -- --urls http://127.0.0.1:5080 --game stubs/lobby/game
//       [--client stubs/client/bin/Debug/net48/client.exe] [--registration false]
//
// An https:// address in --urls serves TLS with a self-signed certificate made at start.
using System.Collections.Concurrent;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.Json;

const string PatchedClient = "swtor/retailclient/swtor_RC2_patched.exe";
const string RegistryRoot = @"HKCU\SOFTWARE\Broadsword\";

var builder = WebApplication.CreateBuilder(args);
var config = builder.Configuration;
var game = config["game"];
var client = config["client"];
var registration = config.GetValue("registration", true);

X509Certificate2? certificate = null;
if ((config["urls"] ?? "").Contains("https://", StringComparison.OrdinalIgnoreCase))
{
    using var rsa = RSA.Create(2048);
    var request = new CertificateRequest("CN=lobby stand-in", rsa, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
    var names = new SubjectAlternativeNameBuilder();
    names.AddDnsName("localhost");
    names.AddIpAddress(System.Net.IPAddress.Loopback);
    request.CertificateExtensions.Add(names.Build());
    using var made = request.CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddYears(1));
    certificate = X509CertificateLoader.LoadPkcs12(made.Export(X509ContentType.Pkcs12), null);
    builder.WebHost.ConfigureKestrel(k => k.ConfigureHttpsDefaults(https => https.ServerCertificate = certificate));
    Console.WriteLine("Self-signed certificate SHA-256 " + Convert.ToHexString(SHA256.HashData(certificate.RawData)));
}

// The manifest: every file under the game folder, with its real size and SHA-256.
var files = new Dictionary<string, (string Full, long Size, string Sha256)>(StringComparer.Ordinal);
string? manifestError = null;
if (game is null || !Directory.Exists(game)) manifestError = "No game folder was given (--game).";
else
    foreach (var full in Directory.EnumerateFiles(game, "*", SearchOption.AllDirectories).Order(StringComparer.Ordinal))
    {
        using var stream = File.OpenRead(full);
        files[Path.GetRelativePath(game, full).Replace('\\', '/')] =
            (full, stream.Length, Convert.ToHexStringLower(SHA256.HashData(stream)));
    }
var manifestId = Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes(
    string.Join("\n", files.Select(f => $"{f.Key} {f.Value.Size} {f.Value.Sha256}")))));
var totalBytes = files.Values.Sum(f => f.Size);

var shards = JsonSerializer.Deserialize<List<ShardData>>(
    File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "shards.json")), JsonSerializerOptions.Web)!;
var accounts = new ConcurrentDictionary<string, Account>(StringComparer.OrdinalIgnoreCase);
var sessions = new ConcurrentDictionary<string, Account>();

var app = builder.Build();

IResult Error(int status, string text) => Results.Json(new { error = text }, statusCode: status);
string Token(HttpRequest request) =>
    request.Headers.Authorization.ToString() is var header && header.StartsWith("Bearer ", StringComparison.Ordinal)
        ? header["Bearer ".Length..] : "";
Account? Caller(HttpRequest request) => sessions.TryGetValue(Token(request), out var account) ? account : null;
string NewToken() => Convert.ToHexStringLower(RandomNumberGenerator.GetBytes(32));
object Session(Account account)
{
    var token = NewToken();
    sessions[token] = account;
    return new { username = account.Name, accountId = account.Id, token };
}

app.MapGet("/v1/info", (HttpRequest request) => new
{
    serverName = config["name"] ?? "Lobby stand-in",
    motd = "A stand-in lobby for trying the launcher.",
    https = request.IsHttps,
    registration,
    manifestReady = manifestError is null,
    manifestId = manifestError is null ? manifestId : null,
    manifestError,
    fileCount = files.Count,
    totalBytes,
});

app.MapPost("/v1/register", (Credentials body) =>
{
    if (!registration) return Error(403, "Registration is closed on this lobby.");
    if (string.IsNullOrWhiteSpace(body.Username) || string.IsNullOrEmpty(body.Password))
        return Error(400, "Username and password are required.");
    var account = new Account(accounts.Count + 1, body.Username.Trim(), Account.Hash(body.Password));
    return accounts.TryAdd(account.Name, account)
        ? Results.Json(Session(account))
        : Error(409, $"The name '{account.Name}' is taken.");
});

app.MapPost("/v1/login", (Credentials body) =>
    accounts.TryGetValue(body.Username?.Trim() ?? "", out var account) && account.Checks(body.Password ?? "")
        ? Results.Json(Session(account))
        : Error(401, "Wrong username or password."));

app.MapPost("/v1/logout", (HttpRequest request) =>
{
    sessions.TryRemove(Token(request), out _);
    return Results.NoContent();
});

// Everything below needs a session.
var signedIn = app.MapGroup("/v1").AddEndpointFilter(async (context, next) =>
    Caller(context.HttpContext.Request) is null ? Error(401, "Sign in first.") : await next(context));

signedIn.MapGet("/shards", (HttpRequest request) => new
{
    lastShard = Caller(request)!.LastShard,
    shards = shards.Select(s => new { s.Instance, s.Name, s.Country, s.Language, s.Locked, characters = 0 }),
});

signedIn.MapGet("/manifest", () => manifestError is not null ? Error(503, manifestError) : Results.Json(new
{
    manifestId,
    fileCount = files.Count,
    totalBytes,
    clientExe = PatchedClient,
    files = files.Select(f => new { path = f.Key, size = f.Value.Size, sha256 = f.Value.Sha256 }),
}));

signedIn.MapGet("/files/{**path}", (string path) =>
    files.TryGetValue(path, out var file) ? Results.File(Path.GetFullPath(file.Full), "application/octet-stream")
        : Error(404, $"No game file '{path}'."));

signedIn.MapGet("/client", () =>
    client is not null && File.Exists(client) ? Results.File(Path.GetFullPath(client), "application/octet-stream")
        : Error(404, "This lobby has no patched client."));

signedIn.MapPost("/handoff", (HttpRequest request, HandoffRequest body) =>
{
    var account = Caller(request)!;
    if (body.ManifestId != manifestId) return Error(409, "The game files changed; verify them again.");
    var shard = shards.FirstOrDefault(s => s.Instance == body.Instance);
    if (shard is null) return Error(404, $"No game server '{body.Instance}'.");
    if (shard.Locked) return Error(403, $"{shard.Name} is locked.");
    account.LastShard = shard.Instance;
    var gameToken = NewToken();
    return Results.Json(new
    {
        username = account.Name,
        gameToken,
        expiresAt = DateTimeOffset.UtcNow.AddMinutes(5).ToUnixTimeMilliseconds(),
        instance = shard.Instance,
        worldName = shard.Name,
        clientExe = PatchedClient,
        workingDirectory = "",
        arguments = new[] { "-username", account.Name, "-token", gameToken, "-instance", shard.Instance, "-language", body.Language },
        registry = new { key = RegistryRoot + "LobbyStandIn", name = "LastInstance", value = shard.Instance },
    });
});

app.Run();

record Credentials(string? Username, string? Password);
record HandoffRequest(string ManifestId, string Instance, string Language);
record ShardData(string Instance, string Name, string Country, string Language, bool Locked);

sealed class Account(int id, string name, string passwordHash)
{
    public int Id { get; } = id;
    public string Name { get; } = name;
    public string? LastShard { get; set; }

    public static string Hash(string password) => Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes(password)));
    public bool Checks(string password) => CryptographicOperations.FixedTimeEquals(
        Encoding.ASCII.GetBytes(Hash(password)), Encoding.ASCII.GetBytes(passwordHash));
}
