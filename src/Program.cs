using System.Drawing;
using System.Windows.Forms;

namespace SwtorLauncher;

/// <summary>
/// WinExe entry point. Bootstraps the WinForms application with per-monitor DPI awareness and
/// visual styles, then shows the main window.
/// </summary>
internal static class Program
{
    public static string Version => typeof(Program).Assembly.GetName().Version?.ToString(3) ?? "1.0.0";

    /// <summary>
    /// WinForms needs a single-threaded apartment on the UI thread for COM-based features such as
    /// clipboard and common dialogs.
    /// </summary>
    [STAThread]
    private static void Main(string[] args)
    {
        // Must run before any window handle is created so the app is per-monitor aware.
        ApplicationConfiguration.Initialize();

        // Uninstall runs before settings are loaded, so it works even when the settings file is
        // missing or unreadable.
        if (args.Contains("--uninstall", StringComparer.OrdinalIgnoreCase))
        {
            Installer.Uninstall();
            return;
        }

        var settings = Settings.Load();

        // When the launcher runs from inside a game folder, that folder is both the
        // install and the seed.
        if (Installer.GameFolder is { } game)
            settings.InstallDirectory = settings.SeedDirectory = game;

        // Setup appears when it is forced, when the first run never finished, or when no install
        // folder is known, which includes the folder being blank after the game-folder override.
        if (args.Contains("--setup", StringComparer.OrdinalIgnoreCase)
            || !settings.SetupComplete
            || string.IsNullOrWhiteSpace(settings.InstallDirectory))
        {
            using var setup = new SetupForm(settings);
            // Cancelling setup ends the program without opening the main window.
            if (setup.ShowDialog() != DialogResult.OK)
                return;
        }

        // Returns only when the main window closes, which ends the process.
        Application.Run(new MainForm(settings));
    }
}

/// <summary>Dark theme.</summary>
internal static class Theme
{
    public static readonly Color Back = Color.FromArgb(18, 22, 30);
    public static readonly Color PanelBack = Color.FromArgb(28, 34, 46);
    public static readonly Color Input = Color.FromArgb(38, 45, 60);
    public static readonly Color Text = Color.FromArgb(225, 230, 238);
    public static readonly Color Muted = Color.FromArgb(150, 160, 178);
    public static readonly Color Accent = Color.FromArgb(232, 176, 48);
    public static readonly Color Good = Color.FromArgb(96, 196, 120);
    public static readonly Color Bad = Color.FromArgb(230, 96, 86);
    public static readonly Color WarnBack = Color.FromArgb(110, 74, 10);

    /// <summary>
    /// Recurses into every child, so controls inside group boxes and panels are styled too. Only a
    /// Form gets the dark background and text colour outright; other controls keep what their case
    /// below gives them.
    /// </summary>
    public static void Apply(Control root)
    {
        root.BackColor = root is Form ? Back : root.BackColor;
        root.ForeColor = root is Form ? Text : root.ForeColor;
        foreach (Control c in root.Controls)
        {
            switch (c)
            {
                case TextBox or ComboBox or NumericUpDown:
                    c.BackColor = Input;
                    c.ForeColor = Text;
                    if (c is TextBox t) t.BorderStyle = BorderStyle.FixedSingle;
                    break;
                case Button b:
                    b.FlatStyle = FlatStyle.Flat;
                    b.FlatAppearance.BorderColor = Color.FromArgb(70, 80, 100);
                    b.BackColor = Input;
                    b.ForeColor = Text;
                    break;
                case GroupBox or Panel:
                    c.ForeColor = Text;
                    break;
                case CheckBox or RadioButton or Label:
                    // Only the default text colour is replaced, so labels given their own colour,
                    // such as muted notes, keep it.
                    c.ForeColor = c.ForeColor == SystemColors.ControlText ? Text : c.ForeColor;
                    break;
            }
            Apply(c);
        }
    }

    /// <summary>Primary call-to-action styling (gold).</summary>
    public static Button Primary(Button b)
    {
        b.BackColor = Accent;
        b.ForeColor = Color.Black;
        b.FlatAppearance.BorderColor = Accent;
        // Creates a new 14-point bold font; callers may overwrite it afterwards.
        b.Font = new Font(b.Font.FontFamily, 14f, FontStyle.Bold);
        return b;
    }
}
