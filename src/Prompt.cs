/*
 * Shows a modal, fixed-size dialog with a label, a masked text box and OK/Cancel buttons, themed
 * like the rest of the launcher, and returns what was typed. Enter presses OK and Escape presses
 * Cancel through the form's accept and cancel buttons.
 */
using System.Drawing;
using System.Windows.Forms;

namespace SwtorLauncher;

/// <summary>
/// Single-line dialogs (WinForms has no built-in InputBox).
/// </summary>
internal static class Prompt
{
    /// <summary>
    /// Masked credential entry. Returns null when the user cancels.
    /// </summary>
    public static string? Password(IWin32Window owner, string title, string text)
    {
        using var d = new Form
        {
            Text = title,
            FormBorderStyle = FormBorderStyle.FixedDialog,
            MaximizeBox = false,
            MinimizeBox = false,
            StartPosition = FormStartPosition.CenterParent,
            ClientSize = new Size(360, 120),
            Font = new Font("Segoe UI", 9.5f),
            AutoScaleMode = AutoScaleMode.Dpi,
            AutoScaleDimensions = new SizeF(96f, 96f),
        };
        var label = new Label { Text = text, Location = new Point(12, 12), AutoSize = true };
        var tb = new TextBox { Location = new Point(12, 40), Width = 336, UseSystemPasswordChar = true };
        var ok = new Button { Text = "OK", DialogResult = DialogResult.OK, Location = new Point(176, 78), Width = 80, Height = 30 };
        var cancel = new Button { Text = "Cancel", DialogResult = DialogResult.Cancel, Location = new Point(266, 78), Width = 80, Height = 30 };
        d.Controls.AddRange(new Control[] { label, tb, ok, cancel });
        d.AcceptButton = ok;
        d.CancelButton = cancel;
        Theme.Apply(d);
        // Closing the window or pressing Cancel yields null, while OK returns the text as typed,
        // which may be empty, so callers must tell an empty entry apart from a cancel.
        return d.ShowDialog(owner) == DialogResult.OK ? tb.Text : null;
    }
}
