/*
 * Keeps the launcher's preferences as a JSON document and provides a dialog to edit them. Settings
 * is read with Load, which falls back to defaults, and written with Save, and its folder depends
 * on whether Installer reports a game folder. SettingsForm receives one Settings instance, copies
 * its values into controls, and writes them back only when its Save passes validation, so Cancel
 * leaves the instance untouched. Lobby URLs are checked with ValidateLobbyUrl by both the Test
 * button and Save, and IsInsecureRemote drives the live warning text.
 */
using System.Drawing;
using System.Windows.Forms;
using System.Text.Json;

namespace SwtorLauncher;

/// <summary>
/// The connection the launcher talks to, plus its own preferences, kept in
/// %APPDATA%\SWTORDX12Launcher\settings.json, or in the game's .launcher folder when
/// the launcher runs from inside a game folder.
///
/// <para><b>RequireHttps</b> (on by default) refuses plain <c>http://</c> lobbies.
/// <b>PinnedCertificateSha256</b> holds the SHA-256 fingerprint of a lobby certificate
/// the user chose to trust.</para>
/// </summary>
public sealed class Settings
{
    /// <summary>
    /// Shared by Load and Save so the file on disk is indented and readable when edited by hand.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new() { WriteIndented = true };

    public string LobbyUrl { get; set; } = Branding.DefaultLobbyUrl;
    public bool RequireHttps { get; set; } = true;
    public string PinnedCertificateSha256 { get; set; } = "";
    public string InstallDirectory { get; set; } = "";
    public string SeedDirectory { get; set; } = "";
    public string Language { get; set; } = "en-us";
    public bool FullVerify { get; set; }
    public string LastUsername { get; set; } = "";
    public string LastInstance { get; set; } = "";
    public int DownloadConnections { get; set; } = 4;
    public int HashThreads { get; set; } = 4;
    public bool CloseOnLaunch { get; set; }

    /// <summary>True once the first-run setup has been completed.</summary>
    public bool SetupComplete { get; set; }

    /// <summary>
    /// Recomputed on every access, so a change to Installer.GameFolder moves where settings are
    /// read and written.
    /// </summary>
    public static string Folder =>
        Installer.GameFolder is { } game
            ? Path.Combine(game, ".launcher")
            : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "SWTORDX12Launcher");

    private static string FilePath => Path.Combine(Folder, "settings.json");

    public static Settings Load()
    {
        try
        {
            // A missing file, unreadable file, malformed JSON or a literal null all end in a
            // default instance, so Load itself never throws.
            if (File.Exists(FilePath))
                return JsonSerializer.Deserialize<Settings>(File.ReadAllText(FilePath), Json) ?? new Settings();
        }
        catch (Exception) { }
        return new Settings();
    }

    public void Save()
    {
        Directory.CreateDirectory(Folder);
        // Writing to a side file and then moving it over settings.json means the existing file is
        // only replaced once the new content has been fully written.
        string tmp = FilePath + ".tmp";
        File.WriteAllText(tmp, JsonSerializer.Serialize(this, Json));
        File.Move(tmp, FilePath, true);
    }

    /// <summary>
    /// Returns an error message if the URL cannot be used, or null if it is acceptable.
    /// </summary>
    public string? ValidateLobbyUrl(string url)
    {
        if (!Uri.TryCreate(url.Trim(), UriKind.Absolute, out var u) ||
            (u.Scheme != Uri.UriSchemeHttp && u.Scheme != Uri.UriSchemeHttps))
            return "Lobby URL must be an absolute http:// or https:// address, e.g. https://lobby.example.org:9006";
        // This check reads this instance's RequireHttps, so callers build a Settings with the flag
        // they want checked rather than relying on the saved one.
        if (RequireHttps && u.Scheme != Uri.UriSchemeHttps)
            return "HTTPS is enforced in Settings, but the lobby URL uses plain http://.";
        return null;
    }

    /// <summary>True when credentials would travel unencrypted to another machine.</summary>
    public static bool IsInsecureRemote(string url) =>
        Uri.TryCreate(url, UriKind.Absolute, out var u)
        && u.Scheme == Uri.UriSchemeHttp
        && !u.IsLoopback;
}

/// <summary>
/// Launcher settings: the lobby server, where the game goes and what seeds it, and
/// launch preferences.
/// </summary>
public sealed class SettingsForm : Form
{
    private readonly Settings _settings;
    private readonly TextBox _lobby;
    private readonly Button _test;
    private readonly Label _testResult;
    private readonly CheckBox _https;
    private readonly Label _warning;
    private readonly Label _pin;
    private readonly Button _clearPin;
    /// <summary>
    /// Working copy of the certificate pin; Forget and Test use it, and it reaches _settings only
    /// when Save succeeds.
    /// </summary>
    private string _pinned;
    private readonly TextBox _install, _seed;
    private readonly ComboBox _lang;
    private readonly CheckBox _full;
    private readonly NumericUpDown _conn, _threads;
    private readonly CheckBox _close;

    public SettingsForm(Settings settings)
    {
        _settings = settings;
        // The pin is copied rather than edited in place so that Cancel discards a Forget.
        _pinned = settings.PinnedCertificateSha256;

        Text = Branding.Product + " — Settings";
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MaximizeBox = MinimizeBox = false;
        ShowInTaskbar = false;
        StartPosition = FormStartPosition.CenterParent;
        AutoScaleMode = AutoScaleMode.Dpi;
        AutoScaleDimensions = new SizeF(96f, 96f);
        Font = new Font("Segoe UI", 9.5f);

        var grid = new FormGrid();

        grid.Span(FormGrid.Heading("Lobby server"));
        _lobby = new TextBox();
        _test = FormGrid.Button("Test", 90);
        grid.Row("Lobby URL", _lobby, _test);
        _testResult = FormGrid.Note("", Theme.Muted, 490);
        grid.Row(null, _testResult);
        _https = new CheckBox { Text = "Require HTTPS (refuse plain http:// lobbies)", AutoSize = true };
        grid.Row(null, _https);
        _warning = FormGrid.Note("", Theme.Accent, 490);
        grid.Row(null, _warning);
        _pin = new Label { AutoSize = true, ForeColor = Theme.Muted, UseMnemonic = false };
        _clearPin = FormGrid.Button("Forget", 90);
        grid.Row("Trusted certificate", _pin, _clearPin);

        grid.Span(FormGrid.Heading("Game files"), 14);
        _install = new TextBox();
        _seed = new TextBox();
        grid.Row("Game folder", _install, Browse(_install, "Folder that holds (or will hold) the game files"));
        grid.Row("Local source", _seed, Browse(_seed, "Folder with an existing copy of the game"));
        grid.Row(null, FormGrid.Note("Optional. Matching files are copied from here instead of being downloaded.", Theme.Muted, 490));
        _full = new CheckBox { Text = "Full verify (re-hash every file; slower)", AutoSize = true };
        grid.Row(null, _full);
        _conn = new NumericUpDown { Minimum = 1, Maximum = 16, Width = 70 };
        grid.Row("Download connections", _conn);
        _threads = new NumericUpDown { Minimum = 1, Maximum = 16, Width = 70 };
        grid.Row("Hash threads", _threads);

        grid.Span(FormGrid.Heading("Game"), 14);
        _lang = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Width = 140 };
        grid.Row("Language", _lang);
        _close = new CheckBox { Text = "Close the launcher when the game starts", AutoSize = true };
        grid.Row(null, _close);

        var save = FormGrid.Button("Save", 90);
        var cancel = FormGrid.Button("Cancel", 90);
        cancel.DialogResult = DialogResult.Cancel;

        var buttons = new FlowLayoutPanel();
        buttons.Controls.Add(cancel);
        buttons.Controls.Add(save);

        var install = FormGrid.Button(Installer.IsInstalled ? "Uninstall…" : "Install launcher", 130);

        FormGrid.Assemble(this, grid, buttons, install, null);

        AcceptButton = save;
        CancelButton = cancel;

        // Controls are filled after the layout is assembled and before any event handlers are
        // attached, so setting these values does not fire TextChanged or CheckedChanged.
        _lobby.Text = settings.LobbyUrl;
        _https.Checked = settings.RequireHttps;
        _install.Text = settings.InstallDirectory;
        _seed.Text = settings.SeedDirectory;
        _lang.Items.AddRange(new object[] { "en-us", "fr-fr", "de-de" });
        // An unknown stored language, such as "es-es", falls back to "en-us" so the drop-down
        // always has a selection.
        _lang.SelectedItem = _lang.Items.Contains(settings.Language) ? settings.Language : "en-us";
        _full.Checked = settings.FullVerify;
        // NumericUpDown rejects values outside its Minimum and Maximum, so a stored 0 shows as 1
        // and a stored 32 shows as 16.
        _conn.Value = Math.Clamp(settings.DownloadConnections, 1, 16);
        _threads.Value = Math.Clamp(settings.HashThreads, 1, 16);
        _close.Checked = settings.CloseOnLaunch;

        ShowPin();

        _https.CheckedChanged += (_, _) => UpdateWarning();
        _lobby.TextChanged += (_, _) => { UpdateWarning(); _testResult.Text = ""; };
        // Forget only clears the working copy and refreshes the label; the saved pin is unchanged
        // until Save.
        _clearPin.Click += (_, _) => { _pinned = ""; ShowPin(); };
        _test.Click += async (_, _) => await TestAsync();
        save.Click += (_, _) => Save();
        install.Click += (_, _) =>
        {
            if (Installer.IsInstalled)
            {
                // Uninstalling ends the whole process right away without saving anything edited in
                // this dialog.
                Installer.Uninstall();
                // Application.Exit from inside this dialog leaves Mono's outer message loop running.
                Environment.Exit(0);
            }
            else
            {
                try
                {
                    Installer.InstallSelf(createShortcut: true);
                    MessageBox.Show(this, "The launcher was installed to " + Installer.ProgramDir, Text);
                    // After a successful install the same button switches to uninstall, matching
                    // the IsInstalled test at the start of this handler.
                    install.Text = "Uninstall…";
                }
                catch (Exception ex) { MessageBox.Show(this, "Install failed: " + ex.Message, Text, MessageBoxButtons.OK, MessageBoxIcon.Error); }
            }
        };

        // When running from inside a game folder, both folder fields become read-only and
        // installing is hidden.
        if (Installer.GameFolder != null)
        {
            _install.ReadOnly = _seed.ReadOnly = true;
            foreach (var box in new[] { _install, _seed })
            {
                // The browse button sits in the same row as the textbox.
                var row = grid.GetRow(box);
                // The browse button is taken from column 2 of that row; if nothing is there,
                // nothing is disabled.
                if (grid.GetControlFromPosition(2, row) is { } browse)
                    browse.Enabled = false;
            }
            install.Visible = false;
        }

        Theme.Apply(this);
        Theme.Primary(save).Font = new Font(Font, FontStyle.Bold);

        // Once the dialog is visible the caret goes to the end of the URL with nothing selected.
        Shown += (_, _) =>
        {
            _lobby.SelectionStart = _lobby.TextLength;
            _lobby.SelectionLength = 0;
        };
        // Called once here because the handlers were attached after the checkbox and URL were set.
        UpdateWarning();
    }

    /// <summary>
    /// Each browse button opens at the folder currently typed in its text box and overwrites that
    /// text only when the user confirms with OK.
    /// </summary>
    private Button Browse(TextBox box, string description)
    {
        var b = FormGrid.Button("Browse…", 90);
        b.Click += (_, _) =>
        {
            using var d = new FolderBrowserDialog
            {
                Description = description,
                SelectedPath = box.Text,
            };
            if (d.ShowDialog(this) == DialogResult.OK) box.Text = d.SelectedPath;
        };
        return b;
    }

    private void ShowPin()
    {
        // Only the first 24 characters of the fingerprint are shown followed by an ellipsis; a
        // shorter value is shown whole.
        _pin.Text = string.IsNullOrEmpty(_pinned)
            ? "None (only certificates Windows trusts)"
            : "SHA-256 " + _pinned[..Math.Min(24, _pinned.Length)] + "…";
        _clearPin.Enabled = !string.IsNullOrEmpty(_pinned);
    }

    /// <summary>
    /// Picks one of three messages: HTTPS on, HTTPS off with a remote http lobby, or HTTPS off
    /// otherwise; it runs on every URL edit and checkbox toggle.
    /// </summary>
    private void UpdateWarning()
    {
        if (_https.Checked)
        {
            _warning.ForeColor = Theme.Good;
            _warning.Text = "HTTPS is enforced. A self-signed lobby certificate can be trusted once, when the launcher shows its fingerprint.";
            return;
        }
        _warning.ForeColor = Theme.Accent;
        _warning.Text = Settings.IsInsecureRemote(_lobby.Text)
            ? "⚠ HTTPS is off and this lobby is on another machine: your password and session will cross the network unencrypted."
            : "⚠ HTTPS is off (default). Plain http:// is only safe for a lobby on this PC or a trusted LAN.";
    }

    private async Task TestAsync()
    {
        // A throwaway Settings carries the unsaved form values, including the working pin, so the
        // test never changes _settings.
        var probe = new Settings { LobbyUrl = _lobby.Text.Trim(), RequireHttps = _https.Checked, PinnedCertificateSha256 = _pinned };
        string? problem = probe.ValidateLobbyUrl(probe.LobbyUrl);
        if (problem != null) { _testResult.ForeColor = Theme.Bad; _testResult.Text = problem; return; }

        // The Test button stays disabled while the request is in flight and is re-enabled in
        // finally, whether the call succeeded or threw.
        _test.Enabled = false;
        _testResult.ForeColor = Theme.Muted;
        _testResult.Text = "Contacting lobby…";
        try
        {
            using var client = new LobbyClient(probe, 16);
            var info = await client.InfoAsync();
            _testResult.ForeColor = Theme.Good;
            _testResult.Text = "✓ " + info.ServerName +
                (info.ManifestReady ? $" — {info.FileCount} game files, {Format.Bytes(info.TotalBytes)}" : " — game file list is still being prepared");
        }
        catch (UntrustedCertificateException x)
        {
            _testResult.ForeColor = Theme.Accent;
            // Only the first 16 characters of the offered fingerprint are shown; the pin itself is
            // not changed here.
            _testResult.Text = $"Untrusted certificate (SHA-256 {x.Sha256[..16]}…). Save, then accept it from the main window.";
        }
        catch (Exception ex) { _testResult.ForeColor = Theme.Bad; _testResult.Text = ex.Message; }
        finally { _test.Enabled = true; }
    }

    private void Save()
    {
        string? problem = new Settings { RequireHttps = _https.Checked }.ValidateLobbyUrl(_lobby.Text);
        if (problem != null)
        {
            MessageBox.Show(this, problem, Text, MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return;
        }

        if (string.IsNullOrWhiteSpace(_install.Text))
        {
            MessageBox.Show(this, "Choose a game folder.", Text);
            return;
        }

        string folder;
        // GetFullPath turns a relative entry into an absolute path and throws on malformed input,
        // which is reported instead of being saved.
        try { folder = Path.GetFullPath(_install.Text.Trim()); }
        catch (Exception) { MessageBox.Show(this, "The game folder is not a valid path.", Text); return; }

        bool lobbyChanged = !string.Equals(_settings.LobbyUrl, _lobby.Text.Trim(), StringComparison.OrdinalIgnoreCase);
        _settings.PinnedCertificateSha256 = lobbyChanged ? "" : _pinned;   // a new URL is a new pin
        _settings.LobbyUrl = _lobby.Text.Trim();
        _settings.RequireHttps = _https.Checked;
        _settings.InstallDirectory = folder;
        _settings.SeedDirectory = _seed.Text.Trim();
        // The drop-down is a DropDownList whose selection was set in the constructor, so
        // SelectedItem is always one of the three language strings.
        _settings.Language = (string)_lang.SelectedItem!;
        _settings.FullVerify = _full.Checked;
        _settings.DownloadConnections = (int)_conn.Value;
        _settings.HashThreads = (int)_threads.Value;
        _settings.CloseOnLaunch = _close.Checked;
        _settings.Save();
        // OK tells the caller that _settings now holds the saved values; Cancel leaves
        // DialogResult.Cancel and the instance unchanged.
        DialogResult = DialogResult.OK;
        Close();
    }
}
