using System.Security.Cryptography;

namespace SwtorLauncher;

/// <summary>The download half of the repair engine.</summary>
public sealed partial class GameFiles
{
    /// <summary>Streams one manifest file from the lobby into <paramref name="part"/>; throws when
    /// what arrived is not the manifest's file.</summary>
    private async Task DownloadAsync(LobbyClient lobby, ManifestFile f, string part, Meter meter, CancellationToken ct)
    {
        using var response = await lobby.OpenFileAsync(f.Path, ct);
        using var input = await response.Content.ReadAsStreamAsync();
        if (!await CopyVerifiedAsync(input, f, part, meter, ct))
            throw new IOException($"The lobby's copy of {f.Path} does not match the manifest.");
    }

    /// <summary>Copies <paramref name="input"/> into <paramref name="part"/>, counting bytes on the
    /// meter. False when size or SHA-256 differ from the manifest entry: the part is deleted and
    /// its bytes are taken back off the meter.</summary>
    private static async Task<bool> CopyVerifiedAsync(Stream input, ManifestFile f, string part, Meter meter, CancellationToken ct)
    {
        using var hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
        long copied = 0;
        using (var output = new FileStream(part, FileMode.Create, FileAccess.Write, FileShare.None, 1 << 20,
                   FileOptions.Asynchronous))
        {
            var buffer = new byte[1 << 20];
            int n;
            while ((n = await input.ReadAsync(buffer, ct)) > 0)
            {
                hash.AppendData(buffer, 0, n);
                await output.WriteAsync(buffer.AsMemory(0, n), ct);
                copied += n;
                meter.Add(n, 0, f.Path);
            }
        }
        if (copied == f.Size && Convert.ToHexString(hash.GetHashAndReset()).Equals(f.Sha256, StringComparison.OrdinalIgnoreCase))
            return true;
        meter.Add(-copied, 0);
        File.Delete(part);
        return false;
    }
}
