using System.ComponentModel;
using System.Diagnostics;
using System.Text;
using System.Text.Json;
using RigRoom.Agent.Services;
using RigRoom.Core;

namespace RigRoom.Desktop;

/// <summary>
/// The main window: the pairing details of the local agent (started beside RigRoom.exe when none answers), its
/// settings, the firewall and power choices, language, account and updates. Closing it hides it to the tray.
/// </summary>
internal sealed class MainWindow : Form
{
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web);
    private static readonly HttpClient AgentHttp = new() { Timeout = TimeSpan.FromSeconds(5) };

    private static readonly (DesktopLanguage Language, string Name)[] Languages =
    {
        (DesktopLanguage.Korean, "한국어"), (DesktopLanguage.English, "English"), (DesktopLanguage.Chinese, "中文"),
        (DesktopLanguage.Japanese, "日本語"), (DesktopLanguage.Spanish, "Español"), (DesktopLanguage.French, "Français"),
        (DesktopLanguage.German, "Deutsch"), (DesktopLanguage.Portuguese, "Português"), (DesktopLanguage.Russian, "Русский"),
        (DesktopLanguage.Indonesian, "Bahasa Indonesia"), (DesktopLanguage.Vietnamese, "Tiếng Việt"), (DesktopLanguage.Thai, "ไทย")
    };

    private readonly string[] _args;
    private readonly string _agentBase;
    private readonly System.Windows.Forms.Timer _refreshTimer = new() { Interval = 2000 };
    private readonly NotifyIcon _tray = new();
    private Process? _agentProcess;
    private SetupResponse? _setup;
    private AgentSettingsView? _settings;
    private string? _qrCode;
    private bool _quitting;
    private bool _refreshing;
    private bool _showingState;
    private bool _trayHintShown;

    private readonly GroupBox _connectionGroup = Group(12, 12, 340, 536);
    private readonly Label _statusLabel = Caption(12, 26, 316, 24, bold: true);
    private readonly Label _codeCaption = Caption(12, 58, 316, 18);
    private readonly Label _codeLabel = Caption(12, 78, 316, 40, size: 22f, bold: true);
    private readonly Label _expiryLabel = Caption(12, 122, 316, 18);
    private readonly Label _addressCaption = Caption(12, 148, 316, 18);
    private readonly Label _addressLabel = Caption(12, 168, 316, 18);
    private readonly PictureBox _qr = new() { Location = new Point(12, 196), Size = new Size(240, 240), SizeMode = PictureBoxSizeMode.Zoom };
    private readonly Label _codeHint = Caption(12, 446, 316, 76);

    private readonly GroupBox _settingsGroup = Group(364, 12, 384, 164);
    private readonly CheckBox _phoneAccess = Toggle(22);
    private readonly CheckBox _remotePower = Toggle(48);
    private readonly CheckBox _runAtStartup = Toggle(74);
    private readonly CheckBox _allowPhoneAccess = Toggle(100);
    private readonly CheckBox _phonePower = Toggle(126);

    private readonly GroupBox _filesGroup = Group(364, 182, 384, 64);
    private readonly Label _folderLabel = Caption(12, 28, 268, 18);
    private readonly Button _changeFolder = Command(288, 22, 84);

    private readonly GroupBox _languageGroup = Group(364, 252, 384, 60);
    private readonly ComboBox _language = new() { Location = new Point(12, 24), Size = new Size(200, 24), DropDownStyle = ComboBoxStyle.DropDownList };

    private readonly GroupBox _accountGroup = Group(364, 318, 384, 122);
    private readonly Label _accountLabel = Caption(12, 24, 360, 20);
    private readonly Button _google = Command(12, 50, 116);
    private readonly Button _naver = Command(134, 50, 116);
    private readonly Button _kakao = Command(256, 50, 116);
    private readonly Button _signOut = Command(12, 84, 116);
    private readonly Button _premium = Command(134, 84, 116);

    private readonly GroupBox _updateGroup = Group(364, 446, 384, 102);
    private readonly Button _checkUpdates = Command(12, 24, 176);
    private readonly Button _applyUpdate = Command(196, 24, 176);
    private readonly Button _install = Command(12, 60, 176);
    private readonly Label _versionLabel = Caption(196, 66, 176, 18);

    private readonly ToolStripMenuItem _trayOpen = new();
    private readonly ToolStripMenuItem _trayApply = new();
    private readonly ToolStripMenuItem _trayQuit = new();

    public MainWindow(string[] args)
    {
        _args = args;
        DesktopLocalization.Initialize(StateDirectory);
        var port = int.TryParse(Environment.GetEnvironmentVariable("RIGROOM_AGENT_PORT"), out var configured) ? configured : 42800;
        _agentBase = $"http://127.0.0.1:{port}";

        StartPosition = FormStartPosition.CenterScreen;
        FormBorderStyle = FormBorderStyle.FixedSingle;
        MaximizeBox = false;
        ClientSize = new Size(760, 560);
        Icon = SystemIcons.Application;

        _connectionGroup.Controls.AddRange(new Control[] { _statusLabel, _codeCaption, _codeLabel, _expiryLabel, _addressCaption, _addressLabel, _qr, _codeHint });
        _settingsGroup.Controls.AddRange(new Control[] { _phoneAccess, _remotePower, _runAtStartup, _allowPhoneAccess, _phonePower });
        _filesGroup.Controls.AddRange(new Control[] { _folderLabel, _changeFolder });
        _languageGroup.Controls.Add(_language);
        _accountGroup.Controls.AddRange(new Control[] { _accountLabel, _google, _naver, _kakao, _signOut, _premium });
        _updateGroup.Controls.AddRange(new Control[] { _checkUpdates, _applyUpdate, _install, _versionLabel });
        Controls.AddRange(new Control[] { _connectionGroup, _settingsGroup, _filesGroup, _languageGroup, _accountGroup, _updateGroup });
        _folderLabel.AutoEllipsis = true;
        _language.Items.AddRange(Languages.Select(item => (object)item.Name).ToArray());
        _install.Visible = !ApplicationUpdater.IsRunningFromStablePath;
        _versionLabel.Text = "RigRoom " + ApplicationUpdater.DisplayVersion;

        _phoneAccess.CheckedChanged += async (_, _) => await ChangeAgentSettingAsync(_phoneAccess, new { phoneConnectionsEnabled = _phoneAccess.Checked });
        _remotePower.CheckedChanged += async (_, _) => await ChangeAgentSettingAsync(_remotePower, new { remotePowerEnabled = _remotePower.Checked });
        _runAtStartup.CheckedChanged += async (_, _) => await ChangeStartupAsync();
        _allowPhoneAccess.CheckedChanged += async (_, _) => await ChangePrivateLanAccessAsync();
        _phonePower.CheckedChanged += async (_, _) => await ChangePhonePowerAsync();
        _changeFolder.Click += async (_, _) => await ChangeFolderAsync();
        _language.SelectedIndexChanged += (_, _) => ChangeLanguage();
        _google.Click += async (_, _) => await SignInAsync("google");
        _naver.Click += async (_, _) => await SignInAsync("naver");
        _kakao.Click += async (_, _) => await SignInAsync("kakao");
        _signOut.Click += async (_, _) => { await LordarioAccountService.SignOutAsync(); ShowAccount(); };
        _premium.Click += (_, _) => LordarioAccountService.OpenPremiumPage();
        _checkUpdates.Click += async (_, _) => { if (await ApplicationUpdater.CheckOnlineAndInstallAsync(this, manual: true)) Quit(); };
        _applyUpdate.Click += (_, _) => ApplicationUpdater.ChooseAndInstallUpdate(this);
        _install.Click += (_, _) => ApplicationUpdater.InstallCurrent(this);
        _refreshTimer.Tick += async (_, _) => await RefreshAgentAsync();

        _trayOpen.Click += (_, _) => ShowWindow();
        _trayApply.Click += (_, _) => ApplicationUpdater.ChooseAndInstallUpdate(this);
        _trayQuit.Click += (_, _) => Quit();
        _tray.ContextMenuStrip = new ContextMenuStrip();
        _tray.ContextMenuStrip.Items.AddRange(new ToolStripItem[] { _trayOpen, _trayApply, new ToolStripSeparator(), _trayQuit });
        _tray.Icon = SystemIcons.Application;
        _tray.DoubleClick += (_, _) => ShowWindow();
        _tray.Visible = true;

        ApplyTexts();
    }

    internal static string StateDirectory =>
        Environment.GetEnvironmentVariable("RIGROOM_STATE_DIR") ??
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "RigRoom");

    private static string T(string korean, string english, string chinese, string japanese) =>
        DesktopLocalization.Text(korean, english, chinese, japanese);

    protected override async void OnShown(EventArgs e)
    {
        base.OnShown(e);
        // A required update must be installed first: nothing here may be used until the check allows it.
        SetUsable(false);
        Lordario.Updates.UpdateSession.ConfirmAppStarted("RigRoom", _args, ApplicationUpdater.CurrentBuild);
        ApplicationUpdater.ReportCompletedOnlineUpdate(_args);
        if (!await ApplicationUpdater.EnforceOnlineAtStartupAsync(this))
        {
            Quit();
            return;
        }

        SetUsable(true);

        await LordarioAccountService.RefreshAsync();
        ShowAccount();
        try
        {
            StarterAgent.EnsureRunning();
        }
        catch (Exception exception) when (exception is Win32Exception or InvalidOperationException or IOException)
        {
            // The starter is a convenience for the phone; the window works without it.
        }

        await StartAgentAsync();
        ShowFirewallState();
        await RefreshAgentAsync();
        _refreshTimer.Start();
    }

    protected override void OnFormClosing(FormClosingEventArgs e)
    {
        if (!_quitting && e.CloseReason == CloseReason.UserClosing)
        {
            e.Cancel = true;
            Hide();
            if (!_trayHintShown)
            {
                _trayHintShown = true;
                _tray.ShowBalloonTip(3000, "RigRoom", T("연결 서비스는 알림 영역에서 계속 실행됩니다.", "The connection service keeps running in the notification area.", "连接服务将在通知区域继续运行。", "接続サービスは通知領域で実行し続けます。"), ToolTipIcon.Info);
            }
            return;
        }

        _quitting = true;
        _refreshTimer.Stop();
        StopAgent();
        _tray.Visible = false;
        base.OnFormClosing(e);
    }

    private void ShowWindow()
    {
        Show();
        WindowState = FormWindowState.Normal;
        Activate();
    }

    private void SetUsable(bool usable)
    {
        foreach (Control control in Controls)
        {
            control.Enabled = usable;
        }
        _trayApply.Enabled = usable;
    }

    private void Quit()
    {
        _quitting = true;
        Close();
    }

    private async Task StartAgentAsync()
    {
        if (await AgentAnswersAsync())
        {
            return;
        }

        var path = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, OperatingSystem.IsWindows() ? "RigRoom.Agent.exe" : "RigRoom.Agent");
        if (!File.Exists(path))
        {
            return;
        }

        var startInfo = new ProcessStartInfo(path)
        {
            WorkingDirectory = Path.GetDirectoryName(path)!,
            UseShellExecute = false,
            CreateNoWindow = true
        };
        startInfo.EnvironmentVariables["RIGROOM_AGENT_PORT"] = new Uri(_agentBase).Port.ToString(System.Globalization.CultureInfo.InvariantCulture);
        try
        {
            _agentProcess = Process.Start(startInfo);
        }
        catch (Exception exception) when (exception is Win32Exception or InvalidOperationException)
        {
            return;
        }

        for (var attempt = 0; attempt < 40 && _agentProcess is { HasExited: false }; attempt++)
        {
            if (await AgentAnswersAsync())
            {
                return;
            }
            await Task.Delay(500);
        }
    }

    private void StopAgent()
    {
        try
        {
            if (_agentProcess is { HasExited: false } agent)
            {
                agent.Kill();
                agent.WaitForExit(5000);
                // Killed, the agent cannot mark its heartbeat graceful itself; otherwise the starter takes Quit for a crash.
                var healthPath = Path.Combine(StateDirectory, AgentHealthHeartbeatService.FileName);
                var health = JsonSerializer.Deserialize<AgentHealthHeartbeatService.AgentHealthState>(File.ReadAllText(healthPath), JsonOptions);
                File.WriteAllText(healthPath, JsonSerializer.Serialize(health! with { Graceful = true }, JsonOptions));
            }
        }
        catch (Exception exception) when (exception is Win32Exception or InvalidOperationException or IOException or UnauthorizedAccessException or JsonException)
        {
            // The agent has already exited, or it wrote no heartbeat.
        }
    }

    private async Task<bool> AgentAnswersAsync()
    {
        try
        {
            using var response = await AgentHttp.GetAsync(_agentBase + "/health");
            return response.IsSuccessStatusCode;
        }
        catch (Exception exception) when (exception is HttpRequestException or TaskCanceledException)
        {
            return false;
        }
    }

    private async Task RefreshAgentAsync()
    {
        if (_refreshing)
        {
            return;
        }

        _refreshing = true;
        try
        {
            var setup = JsonSerializer.Deserialize<SetupResponse>(await AgentHttp.GetStringAsync(_agentBase + "/api/v1/setup"), JsonOptions);
            if (setup is not null && setup.PairingCode != _qrCode)
            {
                using var stream = new MemoryStream(await AgentHttp.GetByteArrayAsync(_agentBase + "/setup/qr"));
                using var image = Image.FromStream(stream);
                var previous = _qr.Image;
                _qr.Image = new Bitmap(image);
                previous?.Dispose();
                _qrCode = setup.PairingCode;
            }
            _setup = setup;
            _settings = JsonSerializer.Deserialize<AgentSettingsView>(await AgentHttp.GetStringAsync(_agentBase + "/api/v1/settings"), JsonOptions);
        }
        catch (Exception exception) when (exception is HttpRequestException or TaskCanceledException or JsonException or ArgumentException)
        {
            _setup = null;
            _settings = null;
        }
        finally
        {
            _refreshing = false;
        }

        ShowSetup();
        ShowSettings();
    }

    private void ShowSetup()
    {
        var setup = _setup;
        if (setup is null)
        {
            _statusLabel.Text = T("RigRoom · 연결을 기다리는 중", "RigRoom · Waiting for a connection", "RigRoom · 正在等待连接", "RigRoom · 接続を待っています");
            _codeLabel.Text = "—";
            _expiryLabel.Text = string.Empty;
            _addressLabel.Text = "—";
            _qr.Visible = false;
            return;
        }

        _statusLabel.Text = setup.DeviceName;
        var code = setup.PairingCode;
        _codeLabel.Text = code.Length == 8 ? code.Substring(0, 4) + " " + code.Substring(4) : code;
        var minutes = Math.Ceiling((setup.PairingCodeExpiresAt - DateTimeOffset.UtcNow).TotalMinutes);
        _expiryLabel.Text = minutes > 0
            ? T($"{minutes:0}분 후 만료", $"Expires in {minutes:0} min", $"{minutes:0} 分钟后过期", $"あと {minutes:0} 分で期限切れ")
            : T("곧 새 코드가 표시됩니다", "A new code is coming shortly", "新代码即将显示", "まもなく新しいコードが表示されます");
        _addressLabel.Text = setup.DirectUrl;
        _qr.Visible = _qr.Image is not null;
    }

    private void ShowSettings()
    {
        _showingState = true;
        try
        {
            var settings = _settings;
            _phoneAccess.Enabled = _remotePower.Enabled = _changeFolder.Enabled = settings is not null;
            if (settings is not null)
            {
                _phoneAccess.Checked = settings.PhoneConnectionsEnabled;
                _remotePower.Checked = settings.RemotePowerEnabled;
                _folderLabel.Text = settings.FileTransferDirectory;
            }
            else
            {
                _folderLabel.Text = "—";
            }
            _runAtStartup.Checked = StartupRegistration.IsEnabledForCurrentUser();
        }
        finally
        {
            _showingState = false;
        }
    }

    private void ShowFirewallState()
    {
        _showingState = true;
        try
        {
            _allowPhoneAccess.Checked = FirewallAccess.IsConfigured();
            _phonePower.Checked = FirewallAccess.IsWakeOnLanConfigured();
        }
        finally
        {
            _showingState = false;
        }
    }

    private void ShowAccount()
    {
        var account = LordarioAccountService.Current;
        _accountLabel.Text = account is null
            ? T("로그인하지 않았습니다", "Not signed in", "未登录", "ログインしていません")
            : $"{T("닉네임", "Nickname", "昵称", "ニックネーム")}: {account.Nickname} · " +
              (account.Premium ? T("프리미엄", "Premium", "高级版", "プレミアム") : T("회원", "Member", "会员", "会員"));
        _google.Enabled = _naver.Enabled = _kakao.Enabled = account is null;
        _signOut.Enabled = account is not null;
    }

    private async Task ChangeAgentSettingAsync(CheckBox toggle, object change)
    {
        if (_showingState)
        {
            return;
        }

        try
        {
            await PostSettingsAsync(change);
        }
        catch (Exception exception) when (exception is HttpRequestException or TaskCanceledException or InvalidOperationException)
        {
            MessageBox.Show(this, exception.Message, toggle.Text, MessageBoxButtons.OK, MessageBoxIcon.Warning);
        }
        await RefreshAgentAsync();
    }

    private async Task PostSettingsAsync(object change)
    {
        using var content = new StringContent(JsonSerializer.Serialize(change, JsonOptions), Encoding.UTF8, "application/json");
        using var response = await AgentHttp.PostAsync(_agentBase + "/api/v1/settings", content);
        if (response.IsSuccessStatusCode)
        {
            return;
        }

        var body = await response.Content.ReadAsStringAsync();
        var message = body;
        try
        {
            using var document = JsonDocument.Parse(body);
            if (document.RootElement.ValueKind == JsonValueKind.Object &&
                (document.RootElement.TryGetProperty("error", out var error) || document.RootElement.TryGetProperty("message", out error)))
            {
                message = error.GetString() ?? body;
            }
        }
        catch (JsonException)
        {
        }
        throw new InvalidOperationException(string.IsNullOrWhiteSpace(message) ? response.ReasonPhrase : message);
    }

    private async Task ChangeStartupAsync()
    {
        if (_showingState)
        {
            return;
        }

        var enabled = _runAtStartup.Checked;
        var executable = Environment.ProcessPath ?? Application.ExecutablePath;
        var applied = enabled ? StartupRegistration.EnsureForCurrentUser(executable) : StartupRegistration.DisableForCurrentUser();
        try
        {
            if (applied && _settings is not null)
            {
                await PostSettingsAsync(new { startsWithWindows = enabled });
            }
        }
        catch (Exception exception) when (exception is HttpRequestException or TaskCanceledException or InvalidOperationException)
        {
            applied = false;
        }

        if (!applied)
        {
            MessageBox.Show(this, T("Windows 시작 설정을 변경하지 못했습니다. 작업 관리자 > 시작프로그램 앱에서도 확인할 수 있습니다.", "The Windows startup setting could not be changed. You can also check it in Task Manager > Startup apps.", "无法更改 Windows 启动设置。也可以在任务管理器 > 启动应用中查看。", "Windows の自動起動設定を変更できませんでした。タスク マネージャー > スタートアップ アプリでも確認できます。"), _runAtStartup.Text, MessageBoxButtons.OK, MessageBoxIcon.Warning);
        }
        ShowSettings();
    }

    private async Task ChangePrivateLanAccessAsync()
    {
        if (_showingState)
        {
            return;
        }

        var ok = _allowPhoneAccess.Checked
            ? await FirewallAccess.RequestPrivateLanAccessAsync()
            : await FirewallAccess.RemovePrivateLanAccessAsync();
        if (!ok)
        {
            MessageBox.Show(this, T("관리자 승인이 취소되었거나 방화벽 규칙을 만들지 못했습니다.\n\n휴대폰 연결을 다시 시도해 주세요.", "Administrator approval was cancelled or a firewall rule could not be created.\n\nTry again to connect your phone.", "管理员批准已取消，或无法创建防火墙规则。\n\n请重新尝试连接手机。", "管理者の承認が取り消されたか、ファイアウォール規則を作成できませんでした。\n\nもう一度スマートフォンの接続をお試しください。"), _allowPhoneAccess.Text, MessageBoxButtons.OK, MessageBoxIcon.Warning);
        }
        ShowFirewallState();
    }

    private async Task ChangePhonePowerAsync()
    {
        if (_showingState)
        {
            return;
        }

        if (!await FirewallAccess.SetPhonePowerControlAsync(_phonePower.Checked, keepPrivateLanAccess: _allowPhoneAccess.Checked))
        {
            MessageBox.Show(this, T("휴대폰 전원 제어를 변경하지 못했습니다.", "Phone power control could not be changed.", "无法更改手机电源控制。", "スマートフォンからの電源操作を変更できませんでした。"), _phonePower.Text, MessageBoxButtons.OK, MessageBoxIcon.Warning);
        }
        ShowFirewallState();
    }

    private async Task ChangeFolderAsync()
    {
        using var dialog = new FolderBrowserDialog
        {
            Description = T("휴대폰에서 보낸 파일을 저장할 위치를 선택하세요.", "Choose where files sent from your phone are saved.", "选择从手机发送的文件的保存位置。", "スマートフォンから送られたファイルの保存先を選んでください。"),
            SelectedPath = _settings?.FileTransferDirectory ?? string.Empty
        };
        if (dialog.ShowDialog(this) != DialogResult.OK)
        {
            return;
        }

        try
        {
            await PostSettingsAsync(new { fileTransferDirectory = dialog.SelectedPath });
        }
        catch (Exception error) when (error is HttpRequestException or TaskCanceledException or InvalidOperationException)
        {
            MessageBox.Show(this, T("저장 위치를 변경하지 못했습니다.\n\n" + error.Message, $"The save location could not be changed.\n\n{error.Message}", "无法更改保存位置。\n\n" + error.Message, "保存先を変更できませんでした。\n\n" + error.Message), _filesGroup.Text, MessageBoxButtons.OK, MessageBoxIcon.Warning);
        }
        await RefreshAgentAsync();
    }

    private void ChangeLanguage()
    {
        if (_showingState || _language.SelectedIndex < 0)
        {
            return;
        }

        try
        {
            DesktopLocalization.Select(Languages[_language.SelectedIndex].Language);
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or InvalidOperationException)
        {
            MessageBox.Show(this, T("언어 설정을 저장하지 못했습니다.", "The language setting could not be saved.", "无法保存语言设置。", "言語設定を保存できませんでした。"), "RigRoom", MessageBoxButtons.OK, MessageBoxIcon.Warning);
        }
        ApplyTexts();
    }

    private async Task SignInAsync(string provider)
    {
        _google.Enabled = _naver.Enabled = _kakao.Enabled = false;
        try
        {
            await LordarioAccountService.SignInAsync(provider, signUp: false, nickname: null, status => _accountLabel.Text = status);
        }
        catch (Exception exception) when (exception is HttpRequestException or TaskCanceledException or TimeoutException or InvalidOperationException or JsonException or KeyNotFoundException or Win32Exception)
        {
            MessageBox.Show(this, exception.Message, _accountGroup.Text, MessageBoxButtons.OK, MessageBoxIcon.Warning);
        }
        ShowAccount();
    }

    private void ApplyTexts()
    {
        Text = "RigRoom";
        _tray.Text = "RigRoom";
        _connectionGroup.Text = T("기기 연결", "Device connection", "设备连接", "デバイス接続");
        _codeCaption.Text = T("연결 코드", "Pairing code", "连接代码", "接続コード");
        _addressCaption.Text = T("PC 주소", "PC address", "电脑地址", "PC アドレス");
        _codeHint.Text = T("코드는 10분 안에 한 번만 사용할 수 있습니다. 암호화 키는 휴대폰과 PC 사이에서만 교환됩니다.", "The code is valid for one use within 10 minutes. Encryption keys are exchanged only between your phone and PC.", "该代码在 10 分钟内仅可使用一次。加密密钥只在手机和电脑之间交换。", "コードは 10 分以内に 1 回だけ使用できます。暗号鍵はスマートフォンと PC の間でのみ交換されます。");
        _settingsGroup.Text = T("연결", "Connection", "连接", "接続");
        _phoneAccess.Text = T("휴대폰 접속", "Phone access", "手机访问", "スマートフォンからのアクセス");
        _remotePower.Text = T("원격 전원", "Remote power", "远程电源", "リモート電源");
        _runAtStartup.Text = T("Windows 시작 시 실행", "Run when Windows starts", "Windows 启动时运行", "Windows の起動時に実行");
        _allowPhoneAccess.Text = T("휴대폰 접속 허용", "Allow phone access", "允许手机访问", "スマートフォンからのアクセスを許可");
        _phonePower.Text = T("휴대폰으로 전원 제어", "Power control from phone", "通过手机控制电源", "スマートフォンから電源操作");
        _filesGroup.Text = T("휴대폰에서 받은 파일", "Files received from phone", "从手机接收的文件", "スマートフォンから受信したファイル");
        _changeFolder.Text = T("변경", "Change", "更改", "変更");
        _languageGroup.Text = T("언어 선택", "Choose language", "选择语言", "言語を選択");
        _accountGroup.Text = T("LORDARIO 계정", "LORDARIO Account", "LORDARIO 账户", "LORDARIO アカウント");
        var signIn = T("로그인", "Sign in", "登录", "ログイン");
        _google.Text = signIn + " · Google";
        _naver.Text = signIn + " · NAVER";
        _kakao.Text = signIn + " · Kakao";
        _signOut.Text = T("로그아웃", "Sign out", "退出登录", "ログアウト");
        _premium.Text = T("프리미엄", "Premium", "高级版", "プレミアム");
        _updateGroup.Text = T("업데이트", "Update", "更新", "アップデート");
        _checkUpdates.Text = T("업데이트 확인…", "Check for updates…", "检查更新…", "アップデートを確認…");
        _applyUpdate.Text = _trayApply.Text = T("업데이트 적용…", "Apply update…", "应用更新…", "アップデートを適用…");
        _install.Text = T("설치", "Install", "安装", "インストール");
        _trayOpen.Text = T("RigRoom 열기", "Open RigRoom", "打开 RigRoom", "RigRoom を開く");
        _trayQuit.Text = T("RigRoom 종료", "Quit RigRoom", "退出 RigRoom", "RigRoom を終了");

        _showingState = true;
        _language.SelectedIndex = Array.FindIndex(Languages, item => item.Language == DesktopLocalization.Current);
        _showingState = false;
        ShowSetup();
        ShowAccount();
    }

    private static GroupBox Group(int x, int y, int width, int height) =>
        new() { Location = new Point(x, y), Size = new Size(width, height) };

    private static Label Caption(int x, int y, int width, int height, float size = 9f, bool bold = false) =>
        new() { Location = new Point(x, y), Size = new Size(width, height), Font = new Font(FontFamily.GenericSansSerif, size, bold ? FontStyle.Bold : FontStyle.Regular) };

    private static CheckBox Toggle(int y) =>
        new() { Location = new Point(12, y), Size = new Size(360, 22) };

    private static Button Command(int x, int y, int width) =>
        new() { Location = new Point(x, y), Size = new Size(width, 28) };

    /// <summary>The agent's feature settings as <c>/api/v1/settings</c> reports them.</summary>
    private sealed record AgentSettingsView(bool RemotePowerEnabled, bool PhoneConnectionsEnabled, string FileTransferDirectory);
}
