using System;
using System.Drawing;
using System.Windows.Forms;

namespace SwtorLauncher;

/// <summary>Game-art banner with the title and subtitle overlaid. The art is fitted to the control's
/// own size, rendered once, and only recomputed when the size changes.</summary>
public sealed class BannerPanel : Panel
{
  readonly Image? _art;
  readonly string _title;
  readonly string _subtitle;
  Bitmap? _cache;

  public BannerPanel(Image? art, string title, string subtitle)
  {
    _art = art;
    _title = title;
    _subtitle = subtitle;
    DoubleBuffered = true;
    BackColor = Theme.PanelBack;
  }

  /// <summary>
  /// The cached bitmap fits only the old size; it is dropped here and rebuilt on the next paint.
  /// </summary>
  protected override void OnResize(EventArgs e)
  {
    _cache?.Dispose();
    _cache = null;
    base.OnResize(e);
    Invalidate();
  }

  protected override void OnPaint(PaintEventArgs e)
  {
    // Built lazily at the current ClientSize; a resize sets it back to null.
    _cache ??= Branding.Cover(_art, ClientSize);
    e.Graphics.DrawImageUnscaled(_cache, 0, 0);
    e.Graphics.TextRenderingHint = System.Drawing.Text.TextRenderingHint.ClearTypeGridFit;
    using var title = new Font("Segoe UI", 22, FontStyle.Bold);
    using var sub = new Font("Segoe UI", 10.5f);
    // Text is placed from the bottom edge, so it stays above the bottom whatever Height the caller
    // sets.
    TextRenderer.DrawText(e.Graphics, _title, title, new Point(18, ClientSize.Height - 78), Theme.Accent);
    TextRenderer.DrawText(e.Graphics, _subtitle, sub, new Point(21, ClientSize.Height - 34), Theme.Text);
  }
}
