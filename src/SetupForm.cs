/*
 * Collects the first-run choices (lobby address, HTTPS requirement, where game files come from,
 * install folder, launcher self-install) and writes them into the shared settings object only when
 * the OK button's handler gets past every check. The constructor picks which grid rows to show
 * from two facts: whether the launcher sits inside a game install, and whether local game files
 * were detected. It then fills the controls from the settings and wires their events.
 * UpdateWarning and UpdateFolder react to control changes and also run once at the end of
 * construction, so the first paint matches the seeded values. TestAsync probes the lobby through a
 * throwaway settings copy, while Finish validates, saves, optionally installs the launcher and
 * closes with OK.
 */
using System;
using System.Drawing;
using System.IO;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace SwtorLauncher;

/// <summary>First-run screen: lobby URL, HTTPS choice, and where the game lives. Created at 96 dpi and
/// laid out with <see cref="FormGrid"/>, so it renders the same on any monitor scale.</summary>
public sealed class SetupForm : Form
{
  readonly Settings _settings;
  /// <summary>
  /// Detected once per form. Null means nothing was found, which hides the in-place and copy
  /// choices and makes download the default.
  /// </summary>
  readonly string? _local = Installer.DetectLocalGameFiles();
  readonly TextBox _lobby = new();
  readonly Button _test = FormGrid.Button("Test");
  readonly Label _testResult = FormGrid.Note("", Theme.Muted);
  readonly CheckBox _https = new() { Text = "Require HTTPS for the lobby connection", AutoSize = true };
  readonly Label _httpsWarning = FormGrid.Note("", Theme.Accent);
  readonly RadioButton _inPlace = new() { Text = "Use them where they are (no copy)", AutoSize = true };
  readonly RadioButton _copy = new() { Text = "Copy them into the install folder below", AutoSize = true };
  readonly RadioButton _download = new() { Text = "Download the game from the lobby", AutoSize = true };
  readonly TextBox _folder = new();
  readonly Button _browse = FormGrid.Button("Browse…");
  readonly CheckBox _installSelf = new() { Text = "Install the launcher for this user (Start menu and Apps & Features)", AutoSize = true, Checked = true, UseMnemonic = false };
  readonly CheckBox _desktop = new() { Text = "Add a desktop shortcut", AutoSize = true, Checked = true };

  /// <summary>
  /// Fallback install folder. It is used when the settings have none, and again when leaving
  /// in-place mode would otherwise keep the found files' folder.
  /// </summary>
  static string DefaultFolder => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Games", "SWTORDX12");

  public SetupForm(Settings settings)
  {
    _settings = settings;
    Text = Branding.Product + " — Setup";
    FormBorderStyle = FormBorderStyle.FixedDialog;
    MaximizeBox = MinimizeBox = false;
    StartPosition = FormStartPosition.CenterScreen;
    AutoScaleMode = AutoScaleMode.Dpi;
    AutoScaleDimensions = new SizeF(96, 96);
    Font = new Font("Segoe UI", 9.5f);

    var banner = new BannerPanel(Branding.Art(settings.InstallDirectory, _local), Branding.ShortName, "Welcome! Let's get the game set up.") { Height = 120 };

    var grid = new FormGrid();
    grid.Span(FormGrid.Heading("Lobby server"), topMargin: 0);
    grid.Row("Lobby URL", _lobby, _test);
    grid.Row(null, _testResult);
    grid.Row(null, _https);
    grid.Row(null, _httpsWarning);

    grid.Span(FormGrid.Heading("Game files"), topMargin: 14);
    var runningFromGameInstall = Installer.GameFolder is not null;
    if (runningFromGameInstall)
    {
      grid.Row(null, FormGrid.Note("Using the game install this launcher is in: " + _local, Theme.Good));
    }
    else
    {
      if (_local is not null)
      {
        grid.Row(null, FormGrid.Note("Game files were found at " + _local, Theme.Good));
        grid.Row(null, _inPlace);
        grid.Row(null, _copy);
      }
      else
      {
        grid.Row(null, FormGrid.Note("No game files were found next to this installer.", Theme.Muted));
      }
      grid.Row(null, _download);
      grid.Row("Install folder", _folder, _browse);
    }
    grid.Row(null, FormGrid.Note("After you sign in, every file is checked against the lobby. Anything missing or different is copied locally when possible, otherwise downloaded.", Theme.Muted));

    // When this section is hidden, its checkbox is forced off and never added to the form, so
    // Finish cannot call InstallSelf.
    if (!Installer.IsRunningInstalled && !runningFromGameInstall)
    {
      grid.Span(FormGrid.Heading("Launcher"), topMargin: 14);
      grid.Row(null, _installSelf);
      grid.Row(null, _desktop);
    }
    else
    {
      _installSelf.Checked = false;
    }

    var ok = FormGrid.Button(runningFromGameInstall ? "Continue" : "Install", 110);
    var cancel = FormGrid.Button("Cancel");
    cancel.DialogResult = DialogResult.Cancel;

    var bar = new FlowLayoutPanel();
    // Assemble makes the bar flow right to left, so Cancel, added first, sits at the right edge
    // with the default button to its left.
    bar.Controls.Add(cancel);
    bar.Controls.Add(ok);
    FormGrid.Assemble(this, grid, bar, top: banner);
    AcceptButton = ok;

    CancelButton = cancel;

    // Values are seeded after layout. In game-install mode the radios are hidden, yet _inPlace is
    // still checked when files were found, so UpdateFolder fills the folder with _local.
    _lobby.Text = string.IsNullOrWhiteSpace(settings.LobbyUrl) ? Branding.DefaultLobbyUrl : settings.LobbyUrl;
    _https.Checked = settings.RequireHttps;
    _folder.Text = !string.IsNullOrWhiteSpace(settings.InstallDirectory) ? settings.InstallDirectory : DefaultFolder;
    if (_local is not null)
    {
      _inPlace.Checked = true;
    }
    else
    {
      _download.Checked = true;
    }

    // Handlers are attached after seeding, so the explicit UpdateWarning and UpdateFolder calls at
    // the end set the initial state.
    _https.CheckedChanged += (_, _) => UpdateWarning();
    _lobby.TextChanged += (_, _) => { UpdateWarning(); _testResult.Text = ""; };
    foreach (var radio in new[] { _inPlace, _copy, _download })
    {
      // A switch raises CheckedChanged on both the old and the new radio; UpdateFolder gives the
      // same result either time.
      radio.CheckedChanged += (_, _) => UpdateFolder();
    }
    _installSelf.CheckedChanged += (_, _) => _desktop.Enabled = _installSelf.Checked;
    _browse.Click += (_, _) =>
    {
      using var dialog = new FolderBrowserDialog { Description = "Choose where the game files go", SelectedPath = _folder.Text };
      if (dialog.ShowDialog(this) == DialogResult.OK) _folder.Text = dialog.SelectedPath;
    };
    _test.Click += async (_, _) => await TestAsync();
    ok.Click += (_, _) => Finish();

    Theme.Apply(this);
    Theme.Primary(ok).Font = new Font(Font, FontStyle.Bold);

    // Leaves the caret at the end of the URL instead of the whole text selected when the form
    // first appears.
    Shown += (_, _) => { _lobby.SelectionStart = _lobby.TextLength; _lobby.SelectionLength = 0; };

    UpdateWarning();
    UpdateFolder();
  }

  void UpdateWarning()
  {
    if (_https.Checked)
    {
      _httpsWarning.ForeColor = Theme.Good;
      _httpsWarning.Text = "HTTPS is enforced: plain http:// lobbies will be refused.";
    }
    else
    {
      _httpsWarning.ForeColor = Theme.Accent;
      _httpsWarning.Text = Settings.IsInsecureRemote(_lobby.Text)
        ? "⚠ HTTPS is off and this lobby is on another machine: your password will cross the network unencrypted."
        : "⚠ HTTPS is off (default). Plain http:// is only safe for a lobby on this PC or a trusted LAN.";
    }
  }

  void UpdateFolder()
  {
    // In-place only counts when files were actually found, so a checked but hidden radio with no
    // _local does not lock the folder.
    var inPlace = _inPlace.Checked && _local is not null;
    _folder.Enabled = _browse.Enabled = !inPlace;
    if (inPlace)
    {
      _folder.Text = _local!;
      return;
    }
    // Don't leave the game files' own folder lying around as the install folder.
    if (string.Equals(_folder.Text, _local, StringComparison.OrdinalIgnoreCase))
    {
      _folder.Text = DefaultFolder;
    }
  }

  async Task TestAsync()
  {
    var url = _lobby.Text.Trim();
    // Probing uses a separate settings object, so testing never alters _settings before Finish
    // saves.
    var probe = new Settings { LobbyUrl = url, RequireHttps = _https.Checked };
    var error = probe.ValidateLobbyUrl(url);
    if (error is not null)
    {
      _testResult.ForeColor = Theme.Bad;
      _testResult.Text = error;
      return;
    }
    _test.Enabled = false;
    _testResult.ForeColor = Theme.Muted;
    _testResult.Text = "Contacting lobby…";
    try
    {
      using var client = new LobbyClient(probe);
      var info = await client.InfoAsync();
      _testResult.ForeColor = Theme.Good;
      _testResult.Text = "✓ Connected to " + info.ServerName;
    }
    catch (UntrustedCertificateException)
    {
      _testResult.ForeColor = Theme.Accent;
      _testResult.Text = "Reachable, with a self-signed certificate. You'll be asked to trust it after setup.";
    }
    catch (Exception exception)
    {
      _testResult.ForeColor = Theme.Bad;
      _testResult.Text = exception.Message;
    }
    finally
    {
      // Re-enables Test however the probe ended, which keeps one probe running at a time.
      _test.Enabled = true;
    }
  }

  void Finish()
  {
    var probe = new Settings { RequireHttps = _https.Checked };
    var error = probe.ValidateLobbyUrl(_lobby.Text);
    if (error is not null)
    {
      MessageBox.Show(this, error, Text, MessageBoxButtons.OK, MessageBoxIcon.Warning);
      return;
    }
    string folder;
    try
    {
      // Empty or malformed paths throw here and are turned into a message, leaving the form open.
      folder = Path.GetFullPath(_folder.Text.Trim());
    }
    catch (Exception)
    {
      MessageBox.Show(this, "Choose a valid install folder.", Text);
      return;
    }
    // Trailing backslashes are stripped on both sides, so a folder ending in a backslash still
    // matches the found path and copying onto itself is refused.
    if (_local is not null && _copy.Checked && string.Equals(folder.TrimEnd('\\'), _local.TrimEnd('\\'), StringComparison.OrdinalIgnoreCase))
    {
      MessageBox.Show(this, "The install folder is the same as the found game files. Choose \"Use them where they are\" instead.", Text);
      return;
    }
    try
    {
      Directory.CreateDirectory(folder);
      _settings.LobbyUrl = _lobby.Text.Trim();
      _settings.RequireHttps = _https.Checked;
      _settings.InstallDirectory = folder;
      // Seeding uses the found files for both in-place and copy; download leaves it empty.
      _settings.SeedDirectory = (_inPlace.Checked || _copy.Checked) && _local is not null ? _local : "";
      _settings.SetupComplete = true;
      // Saving happens before the self-install, so if InstallSelf throws, the settings are already
      // written with setup complete, yet the form stays open.
      _settings.Save();
      if (_installSelf.Checked)
      {
        Installer.InstallSelf(_desktop.Checked);
      }
    }
    catch (Exception exception)
    {
      MessageBox.Show(this, "Setup failed: " + exception.Message, Text, MessageBoxButtons.OK, MessageBoxIcon.Error);
      return;
    }
    DialogResult = DialogResult.OK;
    Close();
  }
}
