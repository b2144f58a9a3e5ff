/*
 * Shows the launcher window. On first show it removes stale runtime jars, reports whether the
 * backend answers, and, outside development mode, offers a signed launcher update. The account
 * button opens a dialog that either registers an account or logs in. A successful login keeps a
 * session token and the user name typed at that moment. Play needs that token and runs all game
 * preparation on a background task: Minecraft, the client runtime, Fabric API, validation, an IPC
 * server, then the game process, with the runtime jar removed afterwards. Background callbacks
 * reach the controls only through BeginInvoke, and SetBusy disables both buttons while any of this
 * runs.
 */
using System.Drawing;
using System.Windows.Forms;
using GarroTia.Services;

namespace GarroTia;

/// <summary>
/// The launcher window: signs in to SoldeVik, prepares and starts the managed game, and offers the
/// signed self-update.
/// </summary>
public sealed class MainForm : Form
{
    /// <summary>
    /// Shared HTTP client for health, register and login, also handed to runtime preparation and
    /// the IPC server; it is disposed when the window closes.
    /// </summary>
    private readonly AuthClient _auth = new();
    private readonly TextBox _username = new();
    private readonly NumericUpDown _ram = new();
    private readonly Button _accountButton = new() { Text = "HESAP" };
    private readonly Button _playButton = new() { Text = "OYNA" };
    private readonly Label _status = new();
    private readonly ProgressBar _progress = new();
    /// <summary>
    /// Prefills the account dialog with the last account name confirmed in it, whether or not that
    /// attempt succeeded.
    /// </summary>
    private string _lastAccount = "";
    // Set only by a successful login; Play uses the token with the user name it was signed in with.
    private string? _sessionToken;
    /// <summary>
    /// Overwritten on every login attempt, even a failed one, but read only while _sessionToken is
    /// set.
    /// </summary>
    private string _sessionUsername = "";

    public MainForm()
    {
        Text = "GarroTia";
        ClientSize = new Size(480, 380);
        FormBorderStyle = FormBorderStyle.FixedSingle;
        MaximizeBox = false;
        StartPosition = FormStartPosition.CenterScreen;
        BackColor = Color.FromArgb(10, 15, 23);
        ForeColor = Color.White;
        Font = new Font("Segoe UI", 10);

        Controls.Add(new Label { Text = "GarroTia", AutoSize = true, Location = new Point(28, 24), Font = new Font("Segoe UI Semibold", 18, FontStyle.Bold) });
        Controls.Add(new Label { Text = "Minecraft kullanıcı adı", AutoSize = true, Location = new Point(28, 80), ForeColor = Color.FromArgb(150, 165, 186) });
        _username.Location = new Point(28, 102); _username.Size = new Size(424, 28); Controls.Add(_username);
        Controls.Add(new Label { Text = "RAM (MB)", AutoSize = true, Location = new Point(28, 140), ForeColor = Color.FromArgb(150, 165, 186) });
        // The RAM range is 1024 to 32768 MB in 512 MB steps, with 4096 as the default; PlayAsync
        // reads it as an int.
        _ram.Location = new Point(28, 162); _ram.Size = new Size(160, 28); _ram.Minimum = 1024; _ram.Maximum = 32768; _ram.Increment = 512; _ram.Value = 4096; Controls.Add(_ram);

        _accountButton.Location = new Point(28, 210); _accountButton.Size = new Size(200, 38);
        _accountButton.Click += async (_, _) => await AccountAsync();
        Controls.Add(_accountButton);
        _playButton.Location = new Point(252, 210); _playButton.Size = new Size(200, 38);
        _playButton.Click += async (_, _) => await PlayAsync();
        Controls.Add(_playButton);

        _status.Location = new Point(28, 264); _status.Size = new Size(424, 60); _status.ForeColor = Color.FromArgb(150, 165, 186);
        Controls.Add(_status);
        _progress.Location = new Point(28, 332); _progress.Size = new Size(424, 18); Controls.Add(_progress);

        // Starts on Shown rather than in the constructor, so the window and its handle exist
        // before status updates arrive.
        Shown += async (_, _) => await StartAsync();
        FormClosed += (_, _) => _auth.Dispose();
    }

    private async Task StartAsync()
    {
        // Jars left behind by a crash or a failed cleanup are removed before anything else runs.
        ManagedClientRuntime.CleanupAllStale();
        _status.Text = "Sunucu denetleniyor: " + RuntimeConfig.BackendUrl;
        _status.Text = await _auth.HealthAsync(RuntimeConfig.BackendUrl)
            ? "SoldeVik sunucusu hazır: " + RuntimeConfig.BackendUrl
            : "SoldeVik sunucusuna ulaşılamıyor: " + RuntimeConfig.BackendUrl;
        // The update check is skipped entirely in development mode.
        if (!RuntimeConfig.DevelopmentMode) await UpdateAsync();
    }

    private async Task UpdateAsync()
    {
        try
        {
            var update = await LauncherUpdateService.CheckAsync(CancellationToken.None);
            // A null result means there is no update to offer.
            if (update is null) return;
            var question = "Yeni launcher sürümü hazır: " + update.Payload.LauncherVersion + "\nŞimdi güncellensin mi?";
            if (MessageBox.Show(this, question, "GarroTia", MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes) return;
            SetBusy(true);
            // Progress<int> is created on the UI thread, so its reports are posted back to that
            // thread.
            await LauncherUpdateService.StageAndRestartAsync(update, new Progress<int>(SetProgress), CancellationToken.None);
            // The worker waits for this process to exit before it swaps the EXE.
            Close();
        }
        catch (Exception ex)
        {
            // The health line stays; the update failure is shown below it and the launcher stays usable.
            _status.Text += Environment.NewLine + "Güncelleme: " + ex.Message;
            SetBusy(false);
        }
    }

    private async Task AccountAsync()
    {
        using var dialog = new AccountDialog(_lastAccount);
        // A cancelled dialog changes nothing, not even _lastAccount.
        if (dialog.ShowDialog(this) != DialogResult.OK) return;
        _lastAccount = dialog.Account;
        // The trimmed name is sent with both register and login; for login it also becomes the
        // session's user name.
        var username = _username.Text.Trim();
        SetBusy(true);
        try
        {
            if (dialog.Action == AccountDialogAction.Register)
            {
                var result = await _auth.RegisterAsync(RuntimeConfig.BackendUrl, dialog.Account, dialog.Password, username);
                _status.Text = result.Ok ? "Hesap oluşturuldu: " + dialog.Account + ". Şimdi giriş yapabilirsin." : "Kayıt başarısız: " + result.Error;
                // Registering does not sign in and leaves any existing token alone; the finally
                // block still re-enables the buttons after this return.
                return;
            }
            var login = await _auth.LoginAsync(RuntimeConfig.BackendUrl, dialog.Account, dialog.Password, username);
            // A token is kept only when login succeeded and returned a non-blank token, so a
            // failed login also clears an earlier session and Play is refused until the next
            // successful login.
            _sessionToken = login.Ok && !string.IsNullOrWhiteSpace(login.SessionToken) ? login.SessionToken : null;
            _sessionUsername = username;
            _status.Text = _sessionToken is not null ? "Giriş yapıldı: " + dialog.Account + " (" + username + ")" : "Giriş başarısız: " + login.Error;
        }
        finally { SetBusy(false); }
    }

    private async Task PlayAsync()
    {
        if (_sessionToken is not { } sessionToken)
        {
            MessageBox.Show(this, "Önce SoldeVik hesabınla giriş yap.", "GarroTia", MessageBoxButtons.OK, MessageBoxIcon.Information);
            return;
        }
        // The name and RAM are read on the UI thread before Task.Run, because the worker must not
        // touch the controls.
        var username = _sessionUsername;
        var ramMb = (int)_ram.Value;
        SetBusy(true);
        try
        {
            // The whole run, including waiting for the game to exit, happens off the UI thread;
            // any exception from it comes back through this await and is shown in the status line.
            await Task.Run(() => RunGameAsync(sessionToken, username, ramMb));
        }
        catch (Exception ex) { _status.Text = "Oyun başlatılamadı: " + ex.Message; }
        finally { SetBusy(false); }
    }

    private async Task RunGameAsync(string sessionToken, string username, int ramMb)
    {
        var backend = RuntimeConfig.BackendUrl;
        // This call sits before the try, so if it throws, the cleanup in the finally block does
        // not run.
        var prepared = await ManagedMinecraftService.PrepareAsync(RuntimeConfig.MinecraftVersion, SetStatus, SetProgress);
        try
        {
            var runtime = await ManagedClientRuntime.PrepareAsync(_auth, backend, prepared.ModsDirectory, SetStatus);
            var fabricApi = await FabricApiManager.EnsureAsync(RuntimeConfig.MinecraftVersion, prepared.ModsDirectory, SetStatus);
            await ManagedMinecraftService.ValidateManagedRuntimeAsync(prepared, runtime, fabricApi);
            // The IPC server is bound to this session token, user name and runtime hash, and
            // `await using` disposes it once the game exits or any later step throws.
            await using var ipc = new LauncherIpcServer(_auth, backend, sessionToken, username, runtime.Sha256);
            // The pipe name and secret go into the process arguments so the game can reach this
            // IPC server.
            using var process = await ManagedMinecraftService.BuildProcessAsync(prepared, username, ramMb, ipc.PipeName, ipc.Secret, runtime.Sha256);
            SetStatus("Oyun başlatılıyor");
            process.Start();
            // The allowed process id can only be set after Start, because a Process has no Id
            // before it is started.
            ipc.SetAllowedProcessId(process.Id);
            SetStatus("Oyun çalışıyor");
            await process.WaitForExitAsync();
            SetStatus("Oyun kapandı (çıkış kodu " + process.ExitCode + ")");
        }
        finally
        {
            // The runtime jar never stays in the mods folder once the game is gone or the run failed.
            await ManagedClientRuntime.CleanupWithRetryAsync(prepared.ModsDirectory);
        }
    }

    // The callbacks come from background tasks, so they are marshalled to the UI thread.
    private void SetStatus(string text) => BeginInvoke(new Action(() => _status.Text = text));
    /// <summary>
    /// Clamps to 0..100 because ProgressBar rejects values outside its default range; for example,
    /// 130 becomes 100 and -5 becomes 0.
    /// </summary>
    private void SetProgress(int percent) => BeginInvoke(new Action(() => _progress.Value = Math.Max(0, Math.Min(100, percent))));

    /// <summary>
    /// Both buttons are switched together, so account and play actions can never overlap.
    /// </summary>
    private void SetBusy(bool busy) { _accountButton.Enabled = !busy; _playButton.Enabled = !busy; }
}
