using System.Drawing;
using System.Drawing.Drawing2D;

namespace SwtorLauncher;

/// <summary>Product identity and shared artwork. Hero art comes from the game
/// client itself.</summary>
public static class Branding
{
    public const string Product = "SWTOR DX12 Launcher";
    public const string ShortName = "SWTOR DX12";
    public const string Tagline = "Star Wars: The Old Republic — DirectX 12 client";

    /// <summary>Default lobby address.</summary>
    public const string DefaultLobbyUrl = "https://lobby.example";

    private const string ArtPath = @"swtor\retailclient\LoadingScreens\LoadingScreen.jpg";

    private static Image? _art;
    private static string? _artSource;

    /// <summary>The first installed client's loading screen, or null if none is
    /// present yet. Cached by path.</summary>
    public static Image? Art(params string?[] gameFolders)
    {
        // Caller folders are tried first; the auto-detected install is only a fallback.
        foreach (var dir in gameFolders.Append(Installer.DetectLocalGameFiles()))
        {
            if (string.IsNullOrWhiteSpace(dir)) continue;
            var path = System.IO.Path.Combine(dir, ArtPath);
            if (!System.IO.File.Exists(path)) continue;
            // Loading a different path disposes the image returned earlier, so callers must not
            // keep it across calls.
            if (_art is not null && string.Equals(_artSource, path, StringComparison.OrdinalIgnoreCase))
                return _art;
            try
            {
                // Copy out of the stream so nothing holds the file open.
                using var ms = new System.IO.MemoryStream(System.IO.File.ReadAllBytes(path));
                using var src = Image.FromStream(ms);
                _art?.Dispose();
                // Copying the pixels frees the image from its source stream, which GDI+ otherwise
                // needs kept open.
                _art = new Bitmap(src);
                _artSource = path;
                return _art;
            }
            catch { /* corrupt image — fall through to the next candidate */ }
        }
        return null;
    }

    /// <summary>Paints <paramref name="art"/> to cover <paramref name="size"/> with
    /// a bottom shade so the text above stays legible. Always lands on an opaque
    /// bitmap, so the caller's layout result is the same whether or not art exists.</summary>
    public static Bitmap Cover(Image? art, Size size, float anchorY = 0.35f, int dim = 120)
    {
        // Bitmap rejects zero sizes, so an empty area still yields 1×1.
        var bmp = new Bitmap(Math.Max(1, size.Width), Math.Max(1, size.Height));
        using var g = Graphics.FromImage(bmp);
        g.Clear(Theme.Back);
        if (art is null) return bmp;

        g.InterpolationMode = InterpolationMode.HighQualityBicubic;
        // Cover fit: 800×600 art into 400×400 gives scale 0.667, 533×400, centred at x −66.5.
        float scale = Math.Max((float)size.Width / art.Width, (float)size.Height / art.Height);
        float w = art.Width * scale, h = art.Height * scale;
        // anchorY 0 keeps the top edge, 1 the bottom.
        g.DrawImage(art, (size.Width - w) / 2f, (size.Height - h) * anchorY, w, h);

        // dim is an alpha value; outside 0–255 FromArgb throws.
        using var shade = new SolidBrush(Color.FromArgb(dim, 8, 10, 16));
        g.FillRectangle(shade, 0, 0, size.Width, size.Height);
        // The +1 covers the row lost when an odd height halves.
        using var fade = new LinearGradientBrush(
            new Rectangle(0, size.Height / 2, size.Width, size.Height / 2 + 1),
            Color.FromArgb(0, 8, 10, 16), Color.FromArgb(200, 8, 10, 16), LinearGradientMode.Vertical);
        g.FillRectangle(fade, 0, size.Height / 2, size.Width, size.Height / 2 + 1);
        return bmp;
    }
}
