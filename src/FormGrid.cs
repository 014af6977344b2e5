using System;
using System.Drawing;
using System.Windows.Forms;

namespace SwtorLauncher;

/// <summary>Three-column form layout: label, field, optional button. The grid claims its space with
/// <c>AutoSize</c> and nothing is docked. The numbers below are 96-dpi design units.</summary>
public sealed class FormGrid : TableLayoutPanel
{
  public FormGrid()
  {
    ColumnCount = 3;
    ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
    // A fixed field column keeps the grid's width stable. Rows without a button span columns 1 and
    // 2, so that width sets the rows' width.
    ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, FieldWidth));
    ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
    AutoSize = true;
    AutoSizeMode = AutoSizeMode.GrowAndShrink;
    Padding = new Padding(14, 10, 14, 6);
    BackColor = Color.Transparent;
  }

  /// <summary>Left-hand label, main field, optional right button. Text fields and combo boxes
  /// span the width; other controls stay left-aligned.</summary>
  public T Row<T>(string? label, T field, Control? button = null) where T : Control
  {
    // Each call appends one row; RowCount gives the new row's index before incrementing, so rows
    // appear in call order.
    var rowIndex = RowCount++;
    RowStyles.Add(new RowStyle(SizeType.AutoSize));
    if (label is not null)
    {
      Controls.Add(new Label { Text = label, AutoSize = true, Anchor = AnchorStyles.Left, Margin = new Padding(0, 6, 12, 6), UseMnemonic = false }, 0, rowIndex);
    }
    field.Anchor = field is TextBox or ComboBox ? AnchorStyles.Left | AnchorStyles.Right : AnchorStyles.Left;
    field.Margin = new Padding(0, 4, 6, 4);
    Controls.Add(field, 1, rowIndex);
    if (button is not null)
    {
      button.Margin = new Padding(0, 3, 0, 3);
      button.Anchor = AnchorStyles.Left;
      Controls.Add(button, 2, rowIndex);
    }
    else
    {
      // With no button the field takes the button column as well, so notes and checkboxes can use
      // the full width.
      SetColumnSpan(field, 2);
    }
    return field;
  }

  public T Span<T>(T control, int topMargin = 6) where T : Control
  {
    var rowIndex = RowCount++;
    RowStyles.Add(new RowStyle(SizeType.AutoSize));
    control.Margin = new Padding(0, topMargin, 0, 4);
    Controls.Add(control, 0, rowIndex);
    SetColumnSpan(control, 3);
    return control;
  }

  /// <summary>
  /// The maximum width with zero height makes an AutoSize label wrap at the given width and grow
  /// downward. Assemble relies on that positive width to recognize notes.
  /// </summary>
  public static Label Note(string text, Color color, int width = 490) => new()
  {
    Text = text,
    AutoSize = true,
    MaximumSize = new Size(width, 0),
    ForeColor = color,
    UseMnemonic = false,
    BackColor = Color.Transparent,
  };

  public static Label Heading(string text) => new()
  {
    Text = text,
    AutoSize = true,
    Font = new Font("Segoe UI Semibold", 11),
    ForeColor = Theme.Accent,
    BackColor = Color.Transparent,
    UseMnemonic = false,
  };

  public static Button Button(string text, int width = 90) => new()
  {
    Text = text,
    AutoSize = true,
    // Floor, not a fixed width: at 150% a fixed 90 can't fit "Browse…" and its text is clipped.
    MinimumSize = new Size(width, 30),
    Padding = new Padding(8, 0, 8, 0),
    UseMnemonic = false,
  };

  /// <summary>Put <paramref name="grid"/> below an optional top control and above a right-aligned
  /// button bar, with an optional control on the bar's left edge. <b>Adds</b> the controls itself.
  /// The form resizes to what was actually measured whenever the grid, the bar or the left control
  /// changes size.</summary>
  public static void Assemble(Form form, FormGrid grid, FlowLayoutPanel bar, Control? leftOfBar = null, Control? top = null)
  {
    form.SuspendLayout();
    bar.FlowDirection = FlowDirection.RightToLeft;
    bar.AutoSize = true;
    bar.WrapContents = false;
    bar.BackColor = Color.Transparent;
    if (top is not null) form.Controls.Add(top);
    form.Controls.Add(grid);
    form.Controls.Add(bar);
    if (leftOfBar is not null) form.Controls.Add(leftOfBar);

    // Positions are computed by hand from measured sizes. A grid 600 wide with a 120-high banner
    // puts the grid at y=120, and the bar 8 below the grid, 14 in from the right.
    void Lay()
    {
      // The form is never narrower than 560.
      var width = Math.Max(grid.Width, 560);
      var y = 0;
      if (top is not null)
      {
        top.SetBounds(0, 0, width, top.Height);
        y = top.Height;
      }
      grid.Location = new Point(0, y);
      var barTop = y + grid.Height + 8;
      bar.Location = new Point(width - bar.Width - 14, barTop);
      if (leftOfBar is not null)
      {
        var leftmost = bar.Controls.Count > 0 ? bar.Controls[0] : null;
        // Centers the left control vertically on the bar's first button; an empty bar centers it
        // on the bar itself.
        leftOfBar.Location = new Point(14, barTop + (leftmost?.Top ?? 0) + ((leftmost?.Height ?? bar.Height) - leftOfBar.Height) / 2);
      }
      form.ClientSize = new Size(width, barTop + bar.Height + 14);
    }
    grid.SizeChanged += (_, _) => Lay();
    bar.SizeChanged += (_, _) => Lay();
    if (leftOfBar is not null) leftOfBar.SizeChanged += (_, _) => Lay();
    // Layout is resumed before Lay so the grid and bar report their real AutoSize dimensions.
    form.ResumeLayout(true);
    form.PerformLayout();
    Lay();

    // Wrapping notes are hidden while empty.
    foreach (Control item in grid.Controls)
    {
      if (item is not Label note || note.MaximumSize.Width <= 0) continue;
      // An empty note would still take up its margins; hiding it collapses the AutoSize row until
      // text is set.
      note.Visible = note.Text.Length > 0;
      note.TextChanged += (_, _) => note.Visible = note.Text.Length > 0;
    }
  }

  /// <summary>The editable column's width, in 96-dpi design units.</summary>
  public const int FieldWidth = 400;
}
