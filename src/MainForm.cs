/*
 * The launcher's main window. It connects to a lobby, signs the user in, lists game servers,
 * checks the local install against the lobby's file manifest and repairs it, then requests a
 * handoff and starts the game client. Every long action goes through RunBusy, which keeps one
 * CancellationTokenSource in _busy so only one action runs at a time, turns exceptions into status
 * text, and refreshes the controls through UpdateUi before and after. ConnectAsync has to run
 * first because it builds the LobbyClient that every later call uses. _manifest and
 * _verifiedManifestId together decide whether PLAY must verify before launching.
 */
namespace SwtorLauncher;

public sealed class MainForm : Form
{
    private readonly Settings _settings;
    private LobbyClient? _lobby;
    private ServerInfo? _info;
    private Manifest? _manifest;
    /// <summary>
    /// Id of the manifest the install last matched; null means unverified. UpdateUi and PlayAsync
    /// compare it with _manifest.ManifestId, and it is sent to the lobby in the handoff request.
    /// </summary>
    private string? _verifiedManifestId;
    private List<ManifestFile> _bad = new();
    /// <summary>
    /// Non-null exactly while a RunBusy action runs. It serves as the busy flag that UpdateUi reads
    /// and as the cancel source for the Cancel button and for closing the form.
    /// </summary>
    private CancellationTokenSource? _busy;

    private readonly Label _title = new() { Text = Branding.ShortName, AutoSize = true, Font = new Font("Segoe UI", 22, FontStyle.Bold), ForeColor = Theme.Accent, BackColor = Color.Transparent };
    private readonly Label _server = new() { AutoSize = true, ForeColor = Theme.Text, BackColor = Color.Transparent, UseMnemonic = false };
    private readonly Label _motd = new() { AutoSize = false, Width = 560, Height = 44, ForeColor = Theme.Text, BackColor = Color.Transparent, TextAlign = ContentAlignment.MiddleLeft, UseMnemonic = false };
    private readonly Panel _warning = new() { BackColor = Color.FromArgb(215, Theme.WarnBack), Height = 30, Dock = DockStyle.Top, Visible = false };
    private readonly Label _warningText = new() { Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleLeft, ForeColor = Color.White, BackColor = Color.Transparent, Padding = new Padding(12, 0, 0, 0), UseMnemonic = false };

    private readonly TextBox _user = new() { Width = 236 };
    private readonly TextBox _pass = new() { Width = 236, UseSystemPasswordChar = true };
    private readonly Button _signIn = new() { Text = "Sign in", Width = 114, Height = 32 };
    private readonly Button _register = new() { Text = "Create account", Width = 114, Height = 32 };
    private readonly Label _signedIn = new() { AutoSize = true, ForeColor = Theme.Good, Visible = false, BackColor = Color.Transparent, UseMnemonic = false };
    private readonly Button _signOut = new() { Text = "Sign out", Width = 90, Height = 28, Visible = false };
    private readonly ComboBox _world = new() { Width = 236, DropDownStyle = ComboBoxStyle.DropDownList };
    private readonly Button _refresh = new() { Text = "Refresh", Width = 80, Height = 28 };

    private readonly Label _status = new() { AutoSize = false, Width = 580, Height = 28, Font = new Font("Segoe UI", 12, FontStyle.Bold), BackColor = Color.Transparent, UseMnemonic = false };
    /// <summary>
    /// The bar's range is 0 to 1000, so ShowProgress reports progress in tenths of a percent.
    /// </summary>
    private readonly ProgressBar _progress = new() { Width = 580, Height = 16, Maximum = 1000 };
    private readonly Label _detail = new() { AutoSize = false, Width = 580, Height = 20, ForeColor = Theme.Muted, BackColor = Color.Transparent, UseMnemonic = false };
    private readonly TextBox _log = new() { Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Vertical, Width = 580, Height = 236, Font = new Font("Consolas", 8.5f) };
    private readonly Button _settingsBtn = new() { Text = "Settings", Width = 100, Height = 40 };
    private readonly Button _verify = new() { Text = "Verify files", Width = 120, Height = 40 };
    private readonly Button _repair = new() { Text = "Repair", Width = 100, Height = 40 };
    private readonly Button _cancel = new() { Text = "Cancel", Width = 100, Height = 40, Visible = false };
    private readonly Button _play = new() { Text = "PLAY", Width = 180, Height = 52 };
    private Image? _art;                         // full-resolution background art
    private Bitmap? _background;                 // scaled copy for the current client size

    public MainForm(Settings settings)
    {
        _settings = settings;
        Text = Branding.Product + " " + Program.Version;
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MaximizeBox = false;
        StartPosition = FormStartPosition.CenterScreen;
        AutoScaleMode = AutoScaleMode.Dpi;
        AutoScaleDimensions = new SizeF(96f, 96f);
        ClientSize = new Size(940, 600);
        Font = new Font("Segoe UI", 9.5f);
        Icon = Icon.ExtractAssociatedIcon(Installer.CurrentExe);
        DoubleBuffered = true;
        _art = Branding.Art(settings.InstallDirectory, settings.SeedDirectory);

        // ---- header ----
        Panel header = new() { Dock = DockStyle.Top, Height = 84, BackColor = Color.FromArgb(120, 8, 10, 16) };
        header.Controls.Add(Place(_title, 16, 6));
        header.Controls.Add(Place(_server, 21, 54));
        header.Controls.Add(Place(_motd, 360, 20));

        _warning.Controls.Add(_warningText);

        Panel left = new() { Dock = DockStyle.Fill, BackColor = Color.Transparent };

        GroupBox account = new() { Text = "Account", Location = new Point(18, 16), Size = new Size(270, 196), BackColor = Glass };
        account.Controls.Add(Place(new Label { Text = "Username", AutoSize = true, BackColor = Color.Transparent }, 14, 26));
        account.Controls.Add(Place(_user, 14, 46));
        account.Controls.Add(Place(new Label { Text = "Password", AutoSize = true, BackColor = Color.Transparent }, 14, 78));
        account.Controls.Add(Place(_pass, 14, 98));
        account.Controls.Add(Place(_signIn, 14, 138));
        account.Controls.Add(Place(_register, 136, 138));
        // _signedIn and _signOut occupy the same area as the username and password fields;
        // UpdateUi shows only one of the two sets at a time.
        account.Controls.Add(Place(_signedIn, 14, 30));
        account.Controls.Add(Place(_signOut, 14, 60));
        left.Controls.Add(account);

        GroupBox worlds = new() { Text = "Server", Location = new Point(18, 224), Size = new Size(270, 96), BackColor = Glass };
        worlds.Controls.Add(Place(_world, 14, 28));
        worlds.Controls.Add(Place(_refresh, 14, 60));
        left.Controls.Add(worlds);

        Panel status = new() { Location = new Point(308, 16), Size = new Size(612, 380), BackColor = Glass };
        status.Controls.Add(Place(_status, 16, 12));
        status.Controls.Add(Place(_progress, 16, 46));
        status.Controls.Add(Place(_detail, 16, 68));
        status.Controls.Add(Place(_log, 16, 96));
        left.Controls.Add(status);

        left.Controls.Add(Place(_settingsBtn, 18, 424));
        left.Controls.Add(Place(_verify, 308, 424));
        left.Controls.Add(Place(_repair, 438, 424));
        left.Controls.Add(Place(_cancel, 548, 424));
        left.Controls.Add(Place(_play, 740, 414));

        // Docking is laid out from the last-added control to the first, so header takes the top
        // edge, the warning bar docks just below it, and left fills whatever space remains.
        Controls.Add(left);
        Controls.Add(_warning);
        Controls.Add(header);

        Theme.Apply(this);
        Theme.Primary(_play);
        // re-apply the translucent colours after theming
        header.BackColor = Color.FromArgb(120, 8, 10, 16);
        _warning.BackColor = Color.FromArgb(215, Theme.WarnBack);
        _log.BackColor = Color.FromArgb(14, 17, 24);
        _log.BorderStyle = BorderStyle.None;
        _user.Text = settings.LastUsername;

        // Enter presses this button; UpdateUi switches it to _play once a session exists.
        AcceptButton = _signIn;
        _signIn.Click += async (_, _) => await SignInAsync(register: false);
        _register.Click += async (_, _) => await SignInAsync(register: true);
        _signOut.Click += async (_, _) => await SignOutAsync();
        _refresh.Click += async (_, _) => await LoadWorldsAsync();
        _verify.Click += async (_, _) => await VerifyAndRepairAsync(forceFull: false, autoRepair: false);
        _repair.Click += async (_, _) => await VerifyAndRepairAsync(forceFull: false, autoRepair: true);
        // This only signals the token. RunBusy reports "Cancelled" once the running work observes
        // it and throws OperationCanceledException.
        _cancel.Click += (_, _) => _busy?.Cancel();
        _play.Click += async (_, _) => await PlayAsync();
        _settingsBtn.Click += async (_, _) =>
        {
            using var dlg = new SettingsForm(_settings);
            if (dlg.ShowDialog(this) == DialogResult.OK)
            {
                _verifiedManifestId = null; // the install directory may have changed
                RefreshArt();
                // ConnectAsync rebuilds the lobby client from the current settings, so any edited
                // lobby URL or HTTPS option takes effect immediately.
                await ConnectAsync();
            }
        };
        _world.SelectedIndexChanged += (_, _) =>
        {
            // remember the last game server (and make it the default next run)
            if (_world.SelectedItem is Shard picked)
            {
                // The saved instance is what LoadWorldsCore selects first on the next load.
                // Setting SelectedItem there also fires this handler.
                _settings.LastInstance = picked.Instance;
                _settings.Save();
            }
            UpdateUi();
        };
        // Closing does not wait for the work to finish; it only asks any running action to stop.
        FormClosing += (_, _) => _busy?.Cancel();
        Activated += (_, _) => UpdateUi(); // re-check the patched client after launching it, etc.

        Shown += async (_, _) =>
        {
            // When a username was remembered from a previous run, focus goes straight to the
            // password box.
            if (string.IsNullOrEmpty(_user.Text)) _user.Focus(); else _pass.Focus();
            await ConnectAsync();
        };
        UpdateUi();
    }

    /// <summary>
    /// The scaled background is rebuilt only when the cached bitmap's size differs from ClientSize,
    /// so ordinary repaints just copy the cached bitmap.
    /// </summary>
    protected override void OnPaintBackground(PaintEventArgs e)
    {
        if (_background == null || _background.Size != ClientSize)
        {
            _background?.Dispose();
            _background = Branding.Cover(_art, ClientSize, 0.3f, 105);   // cached per size
        }
        e.Graphics.DrawImageUnscaled(_background!, 0, 0);
    }

    /// <summary>
    /// Runs after the install or seed directory may have changed. If Art returns the same image
    /// instance and a scaled copy already exists, nothing happens. Otherwise the cache is dropped
    /// and the whole form invalidated, so the next background paint rebuilds it.
    /// </summary>
    private void RefreshArt()
    {
        var art = Branding.Art(_settings.InstallDirectory, _settings.SeedDirectory);
        if (art == _art && _background != null) return;
        _art = art;
        _background?.Dispose();
        _background = null;
        Invalidate(invalidateChildren: true);
    }

    /// <summary>
    /// Dark panel fill at alpha 185 of 255, so the background art shows through the group boxes and
    /// the status panel.
    /// </summary>
    private static readonly Color Glass = Color.FromArgb(185, 12, 15, 22);

    private static Control Place(Control c, int x, int y) { c.Location = new Point(x, y); return c; }

    // ------------------------------------------------------------- logging

    private void Log(string line)
    {
        // Log is passed to GameFiles and can be called from inside Task.Run, so calls from other
        // threads are posted to the UI thread without waiting for them.
        if (InvokeRequired) { BeginInvoke(new Action(() => Log(line))); return; }
        _log.AppendText($"[{DateTime.Now:HH:mm:ss}] {line}{Environment.NewLine}");
    }

    /// <summary>
    /// Unlike Log, this has no thread check and must be called on the UI thread. The callers here
    /// use it only in code that resumes on the UI thread after its awaits.
    /// </summary>
    private void SetStatus(string text, Color? color = null)
    {
        _status.Text = text;
        _status.ForeColor = color ?? Theme.Text;
    }

    // ------------------------------------------------------------- state

    private bool SignedIn => _lobby?.SessionToken != null;

    /// <summary>
    /// Recomputes visibility, enabled state and the PLAY label from _busy, the session token,
    /// _lobby, _info, the selected server and whether the patched client exists on disk. It is
    /// called after every state change and whenever the window is activated.
    /// </summary>
    private void UpdateUi()
    {
        bool busy = _busy != null;
        _signIn.Visible = _register.Visible = !SignedIn;
        _pass.Visible = _user.Visible = !SignedIn;
        // the field labels also live in this panel
        foreach (Control c in _user.Parent!.Controls)
            if (c is Label l && l != _signedIn) l.Visible = !SignedIn;
        // The loop above hides every label in the account box except _signedIn, which removes the
        // Username and Password captions along with their fields.
        _signedIn.Visible = _signOut.Visible = SignedIn;

        _signIn.Enabled = !busy && _lobby != null;
        // Account creation is offered only when the lobby's info says registration is open, so it
        // stays disabled until ConnectAsync has fetched that info.
        _register.Enabled = !busy && _lobby != null && _info is { Registration: true };
        _signOut.Enabled = !busy;

        _world.Enabled = _refresh.Enabled = SignedIn && !busy;
        _verify.Enabled = _repair.Enabled = SignedIn && !busy;
        _settingsBtn.Enabled = !busy;
        _cancel.Visible = busy;

        // This disk check runs on every UpdateUi call, so a client added or removed outside the
        // launcher is noticed the next time the window is activated.
        bool clientPresent = GameFiles.HasPatchedClient(_settings.InstallDirectory);
        // PLAY needs a session, no running action, a selected server that is not locked, and the
        // client on disk. A locked server that was auto-selected leaves the button disabled.
        _play.Enabled = SignedIn && !busy && _world.SelectedItem is Shard s && !s.Locked && clientPresent;

        // PLAY is the launcher's call to action: solid accent once it's enabled
        _play.BackColor = _play.Enabled ? Theme.Accent : Theme.Input;
        _play.FlatAppearance.BorderColor = _play.Enabled ? Theme.Accent : Color.FromArgb(70, 80, 100);
        // The doubled ampersand displays as one "&" in button text. Example: while signed in with
        // the client present and _verifiedManifestId equal to _manifest.ManifestId, the label
        // reads PLAY. If the ids differ or nothing is verified, it reads VERIFY & PLAY.
        _play.Text = !SignedIn ? "PLAY" : !clientPresent ? "NO CLIENT"
            : _verifiedManifestId == null || _manifest?.ManifestId != _verifiedManifestId
                ? "VERIFY && PLAY" : "PLAY";
        AcceptButton = SignedIn ? _play : _signIn;
    }

    /// <summary>
    /// If an action is already running, the call returns at once, so a second click is dropped
    /// rather than queued. The catch blocks are tried in order: a 401 counts as an expired session
    /// only while signed in; otherwise it falls through to the general handler.
    /// </summary>
    private async Task RunBusy(Func<CancellationToken, Task> work)
    {
        if (_busy != null) return;
        _busy = new CancellationTokenSource();
        UpdateUi();
        try
        {
            await work(_busy.Token);
        }
        catch (OperationCanceledException)
        {
            SetStatus("Cancelled", Theme.Muted);
            Log("Cancelled.");
        }
        catch (UntrustedCertificateException tls)
        {
            HandleCertificate(tls);
        }
        catch (LobbyException ex) when (ex.Status == 401 && SignedIn)
        {
            // Clearing the token makes SignedIn false, so the UpdateUi call in the finally block
            // brings the sign-in fields back.
            _lobby!.SessionToken = null;
            SetStatus("Session expired — please sign in again", Theme.Bad);
            Log(ex.Message);
        }
        catch (Exception ex)
        {
            SetStatus(ex.Message, Theme.Bad);
            Log("ERROR: " + ex.Message);
        }
        finally
        {
            // This runs on success, cancellation and failure alike, so the form always leaves the
            // busy state and its buttons come back.
            _busy.Dispose();
            _busy = null;
            UpdateUi();
        }
    }

    /// <summary>
    /// Shows the subject and SHA-256 fingerprint and defaults to No. On Yes the fingerprint is
    /// saved and a reconnect is posted. It must be posted, because this runs inside RunBusy before
    /// its finally block clears _busy, and a direct ConnectAsync would find _busy set and do
    /// nothing.
    /// </summary>
    private void HandleCertificate(UntrustedCertificateException e)
    {
        SetStatus("Untrusted lobby certificate", Theme.Bad);
        Log($"Untrusted certificate {e.Subject} SHA-256 {e.Sha256}");
        var answer = MessageBox.Show(this,
            $"The lobby's HTTPS certificate is not trusted by Windows (typically a self-signed server).\n\n" +
            $"Subject: {e.Subject}\nSHA-256: {e.Sha256}\n\n" +
            "Only trust it if this fingerprint matches what the server operator published. Trust and remember it?",
            "Untrusted certificate", MessageBoxButtons.YesNo, MessageBoxIcon.Warning, MessageBoxDefaultButton.Button2);
        if (answer == DialogResult.Yes)
        {
            _settings.PinnedCertificateSha256 = e.Sha256;
            _settings.Save();
            // Try again now that the fingerprint is pinned.
            BeginInvoke(new Action(async () => await ConnectAsync()));
        }
    }

    /// <summary>
    /// Disposes the old client and clears all lobby-derived state and the server list first, so
    /// nothing from a previous lobby survives a failed reconnect. The warning bar appears only
    /// while HTTPS enforcement is off and the URL is plain http or counts as an insecure remote
    /// one.
    /// </summary>
    private async Task ConnectAsync()
    {
        _lobby?.Dispose();
        _lobby = null; _info = null; _manifest = null;
        _world.Items.Clear();

        bool remote = Settings.IsInsecureRemote(_settings.LobbyUrl);
        _warning.Visible = !_settings.RequireHttps &&
            (remote || _settings.LobbyUrl.StartsWith("http:", StringComparison.OrdinalIgnoreCase));
        _warningText.Text = remote
            ? "⚠  HTTPS enforcement is off and " + _settings.LobbyUrl + " is not encrypted — your password is sent in clear text. Enable HTTPS on the lobby and in Settings."
            : "⚠  HTTPS enforcement is off (Settings). Plain http:// is only safe for a lobby on this PC or a trusted LAN.";

        _server.Text = _settings.LobbyUrl;
        try
        {
            // The client's second argument is the download connection count plus two, never below
            // four. For example, 8 connections gives 10 and 1 gives 4. Constructor errors are
            // caught here because RunBusy has not been entered yet.
            _lobby = new LobbyClient(_settings, Math.Max(4, _settings.DownloadConnections + 2));
        }
        catch (LobbyException ex)
        {
            SetStatus(ex.Message, Theme.Bad);
            UpdateUi();
            return;
        }

        await RunBusy(async ct =>
        {
            SetStatus("Contacting lobby...");
            _info = await _lobby.InfoAsync(ct);
            _server.Text = $"{_info.ServerName}  ·  {_settings.LobbyUrl}" + (_info.Https ? "  ·  HTTPS" : "");
            _motd.Text = _info.Motd ?? "";
            // The log shows only the first 12 characters of the manifest id, or the lobby's error
            // when the manifest is not ready.
            Log($"Connected to {_info.ServerName} (manifest {(_info.ManifestReady ? _info.ManifestId![..12] + $", {_info.FileCount} files, {Format.Bytes(_info.TotalBytes)}" : "not ready: " + _info.ManifestError)})");
            SetStatus("Sign in to continue");
        });
    }

    // ------------------------------------------------------------- auth + worlds

    private async Task SignInAsync(bool register)
    {
        // Without a client, this tries one reconnect and stops if it still fails, leaving
        // ConnectAsync's status on screen.
        if (_lobby == null) { await ConnectAsync(); if (_lobby == null) return; }
        // The username is trimmed but the password is used exactly as typed.
        string user = _user.Text.Trim(), pass = _pass.Text;
        if (user.Length == 0 || pass.Length == 0)
        {
            SetStatus("Enter your username and password", Theme.Bad);
            return;
        }
        if (register)
        {
            string? confirm = Prompt.Password(this, "Create account", $"Confirm the password for new account '{user}':");
            // A null result is treated as the user cancelling the confirmation, so it returns
            // without a status message.
            if (confirm == null) return;
            if (confirm != pass) { SetStatus("Passwords do not match", Theme.Bad); return; }
        }
        // The warning appears only for an insecure remote lobby; No is the default button, and any
        // answer except Yes aborts the sign-in.
        if (Settings.IsInsecureRemote(_settings.LobbyUrl) &&
            MessageBox.Show(this,
                "This lobby uses plain HTTP over the network, so your password will be sent unencrypted.\n\nContinue anyway?",
                "Insecure connection", MessageBoxButtons.YesNo, MessageBoxIcon.Warning, MessageBoxDefaultButton.Button2) != DialogResult.Yes)
            return;

        await RunBusy(async ct =>
        {
            SetStatus(register ? "Creating account..." : "Signing in...");
            LoginResult result = register ? await _lobby.RegisterAsync(user, pass, ct)
                                          : await _lobby.LoginAsync(user, pass, ct);
            // The password box is cleared only after a successful login or registration; on
            // failure the typed password stays.
            _pass.Clear();
            _settings.LastUsername = result.Username;
            _settings.Save();
            _signedIn.Text = "Signed in as " + result.Username;
            Log($"Signed in as {result.Username} ({result.AccountId})");
            UpdateUi();
            // Loading servers and verifying run inside the same busy action as the login. One
            // Cancel therefore stops the whole chain, and verification here may repair files.
            await LoadWorldsCore(ct);
            await VerifyCore(full: _settings.FullVerify, autoRepair: true, ct);
        });
    }

    private async Task SignOutAsync()
    {
        if (_lobby != null) await _lobby.LogoutAsync();
        _verifiedManifestId = null;
        _world.Items.Clear();
        SetStatus("Signed out");
        Log("Signed out.");
        UpdateUi();
    }

    private Task LoadWorldsAsync() => RunBusy(LoadWorldsCore);

    /// <summary>
    /// Replaces the list with the lobby's servers. The pick order is the server saved in settings,
    /// then the account's last server from the lobby, then the first unlocked one. Example: if the
    /// saved instance is no longer listed and the lobby's last server is, that one is picked.
    /// Setting SelectedItem also saves the pick through SelectedIndexChanged.
    /// </summary>
    private async Task LoadWorldsCore(CancellationToken ct)
    {
        ShardList list = await _lobby!.ShardsAsync(ct);
        _world.Items.Clear();
        foreach (Shard s in list.Shards) _world.Items.Add(s);
        // Default to the server last picked here; fall back to the account's last server, then any unlocked one.
        var pick = list.Shards.FirstOrDefault(s => s.Instance == _settings.LastInstance)
            ?? list.Shards.FirstOrDefault(s => s.Instance == list.LastShard)
            ?? list.Shards.FirstOrDefault(s => !s.Locked);
        if (pick != null) _world.SelectedItem = pick;
        Log(list.Shards.Count == 0 ? "No game servers are online." : $"{list.Shards.Count} game server(s) online.");
    }

    // ------------------------------------------------------------- files

    private Task VerifyAndRepairAsync(bool forceFull, bool autoRepair) =>
        RunBusy(ct => VerifyCore(forceFull || _settings.FullVerify, autoRepair, ct));

    /// <summary>
    /// Fetches the manifest, then hashes the install on a worker thread. The Progress object is
    /// created here on the UI thread, so ShowProgress runs on the UI thread. On a match the
    /// verified id comes from the result. With autoRepair, only the bad files are re-fetched, and
    /// once RepairAsync returns without throwing, the manifest's id is recorded as verified without
    /// a second pass.
    /// </summary>
    private async Task VerifyCore(bool full, bool autoRepair, CancellationToken ct)
    {
        SetStatus("Fetching file manifest...");
        _manifest = GameFiles.Managed(await _lobby!.ManifestAsync(ct));

        var files = new GameFiles(_settings.InstallDirectory, Log);
        var progress = new Progress<ProgressInfo>(ShowProgress);

        SetStatus(full ? "Verifying game files (full)..." : "Verifying game files...");
        Log($"Verifying {_manifest.FileCount} files ({Format.Bytes(_manifest.TotalBytes)}) in {_settings.InstallDirectory}{(full ? " [full re-hash]" : "")}");
        VerifyResult result = await Task.Run(() => files.VerifyAsync(_manifest, full, _settings.HashThreads, progress, ct), ct);
        _bad = result.Bad;

        if (result.Ok)
        {
            _verifiedManifestId = result.ManifestId;
            Log("All files match the server.");
            await ReportClientAsync(files, autoRepair, "Game files verified", ct);
            return;
        }

        _verifiedManifestId = null;
        Log($"{result.Bad.Count} file(s) missing or different ({Format.Bytes(result.BadBytes)}).");
        // At most 15 paths are listed: with 20 bad files, 15 lines are logged followed by "... and
        // 5 more".
        foreach (var f in result.Bad.Take(15)) Log("  " + f.Path);
        if (result.Bad.Count > 15) Log($"  ... and {result.Bad.Count - 15} more");

        if (!autoRepair)
        {
            // In verify-only mode _verifiedManifestId stays null, so PLAY keeps the VERIFY label
            // and PlayAsync will verify again.
            SetStatus($"{result.Bad.Count} file(s) need repair", Theme.Bad);
            return;
        }

        string seed = _settings.SeedDirectory;
        // The message shows where repair fetches from: the seed directory when one is set, with
        // the lobby as fallback, otherwise the lobby alone.
        string fromWhere = string.IsNullOrWhiteSpace(seed) ? "the lobby" : seed + " (falling back to the lobby)";
        SetStatus($"Repairing {result.Bad.Count} file(s)...");
        Log("Fetching " + Format.Bytes(result.BadBytes) + " from " + fromWhere);
        await Task.Run(() => files.RepairAsync(_lobby!, result.Bad, seed, _settings.DownloadConnections, progress, ct), ct);
        _bad = new List<ManifestFile>();
        _verifiedManifestId = _manifest.ManifestId;
        RefreshArt();    // the background art may have come with the repaired files
        Log("Repair complete.");
        await ReportClientAsync(files, autoRepair, "Game files repaired and verified", ct);
    }

    /// <summary>Makes sure the patched game client is present; if it is missing and fetching
    /// is allowed, downloads it from the lobby.</summary>
    private async Task ReportClientAsync(GameFiles files, bool fetch, string verified, CancellationToken ct)
    {
        bool present = GameFiles.HasPatchedClient(_settings.InstallDirectory);
        // fetch is the caller's autoRepair flag, so the Verify button never downloads the client,
        // while Repair, sign-in and PLAY can.
        if (!present && fetch)
        {
            SetStatus("Fetching the patched client...");
            present = await files.FetchPatchedClientAsync(_lobby!, ct);
            if (present) Log("Downloaded the patched client from the lobby to " + GameFiles.PatchedClient);
        }
        if (present) SetStatus(verified + " — ready to play", Theme.Good);
        else
        {
            SetStatus("Patched client missing — cannot launch", Theme.Bad);
            // The hint depends on whether a download was tried: after a failed fetch it says the
            // lobby has no client, otherwise it suggests Repair.
            Log("No patched client at " + GameFiles.PatchedClient + ". " +
                (fetch ? "The lobby does not provide one; add your own at that path." : "Press Repair to fetch it from the lobby, or add your own at that path."));
        }
    }

    /// <summary>
    /// The bar value is DoneBytes * 1000 / TotalBytes, clamped to 0–1000; for example 250 MB done
    /// of 1000 MB gives 250. The remaining time is bytes left divided by rate: 600 MB left at 10
    /// MB/s gives "00:10:00 left" is wrong, it gives 60 s, "00:01:00 left". It is omitted when the
    /// rate is 1 B/s or less or nothing is left.
    /// </summary>
    private void ShowProgress(ProgressInfo p)
    {
        _progress.Value = p.TotalBytes <= 0 ? 0 : (int)Math.Clamp(p.DoneBytes * 1000 / p.TotalBytes, 0, 1000);
        double left = p.BytesPerSecond > 1 && p.TotalBytes > p.DoneBytes
            ? (p.TotalBytes - p.DoneBytes) / p.BytesPerSecond : 0;
        _detail.Text = $"{p.Phase}: {p.DoneFiles}/{p.TotalFiles} files · {Format.Bytes(p.DoneBytes)} / {Format.Bytes(p.TotalBytes)} · {Format.Bytes(p.BytesPerSecond)}/s" +
                       (left > 0 ? $" · {TimeSpan.FromSeconds(left):hh\\:mm\\:ss} left" : "") +
                       (p.Current != null ? " · " + Path.GetFileName(p.Current) : "");
    }

    // ------------------------------------------------------------- launch

    private Task PlayAsync() => RunBusy(async ct =>
    {
        // The server is captured at the start, so changing the selection during the launch does
        // not change the target.
        if (_world.SelectedItem is not Shard shard) { SetStatus("Choose a game server", Theme.Bad); return; }
        // Verification runs when nothing is verified, no manifest is loaded, or the verified id
        // differs from the loaded manifest's.
        if (_verifiedManifestId == null || _manifest == null || _verifiedManifestId != _manifest.ManifestId)
        {
            await VerifyCore(_settings.FullVerify, autoRepair: true, ct);
        }
        // Checked again because verification and repair can finish without producing the patched
        // client.
        if (!GameFiles.HasPatchedClient(_settings.InstallDirectory))
        {
            SetStatus("Patched client missing — cannot launch", Theme.Bad);
            return;
        }
        if (GameLauncher.ClientRunning(GameFiles.PatchedClient) &&
            MessageBox.Show(this, "The game client is already running. Start another one?", Branding.Product,
                MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes)
            return;

        SetStatus("Requesting handoff to " + shard.Name + "...");
        Handoff handoff;
        try
        {
            // A 409 from the lobby is treated as the verified manifest being outdated. This catch
            // re-verifies once and retries the handoff; a second failure reaches RunBusy's general
            // handler.
            handoff = await _lobby!.HandoffAsync(_verifiedManifestId!, shard.Instance, _settings.Language, ct);
        }
        catch (LobbyException ex) when (ex.Status == 409)
        {
            Log("Server files changed since verification; re-verifying.");
            await VerifyCore(_settings.FullVerify, autoRepair: true, ct);
            handoff = await _lobby!.HandoffAsync(_verifiedManifestId!, shard.Instance, _settings.Language, ct);
        }

        var process = GameLauncher.Start(handoff, _settings.InstallDirectory);
        // ExpiresAt is in Unix milliseconds and is shown in local time.
        Log($"Started {Path.GetFileName(handoff.ClientExe)} (PID {process.Id}) for {handoff.WorldName}; game credential valid until {DateTimeOffset.FromUnixTimeMilliseconds(handoff.ExpiresAt).LocalDateTime:g}.");
        SetStatus("Game launched — " + handoff.WorldName, Theme.Good);

        // Close is posted rather than called, so it runs after this busy action's finally block
        // has cleared _busy.
        if (_settings.CloseOnLaunch) BeginInvoke(new Action(Close));
    });
}
