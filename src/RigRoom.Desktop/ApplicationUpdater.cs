/*
 * Installs and updates the desktop executable in three ways: it copies a portable copy to a stable
 * per-user path, applies a user-chosen executable or setup program, or checks an online manifest
 * and then downloads, hash-checks and silently runs a newer installer. Local installs use two
 * processes. StartApply launches the new executable with the apply switch, the target path and its
 * own process id, then exits. In that new process, TryApplyFromCommandLine waits for the old
 * process to end, then copies, verifies and moves itself over the target, records it in the
 * registry and starts it. StableExecutablePath reads the registry key that
 * PersistStableInstallation writes, so every install, log and path check follows the last recorded
 * location. Online checks and downloads share one HttpClient.
 */
using RigRoom.Agent;
using RigRoom.Core;

using System.Diagnostics;
using System.Reflection;
using System.Text;
using System.Text.Json;
using System.Security.Cryptography;

namespace RigRoom.Desktop;

internal static class ApplicationUpdater
{
    /// <summary>
    /// Must appear as args[0], matched exactly, for TryApplyFromCommandLine to take over startup;
    /// StartApply always writes it first.
    /// </summary>
    private const string ApplySwitch = "--apply-update";
    /// <summary>
    /// Current-user registry key read by StableExecutablePath and written by
    /// PersistStableInstallation.
    /// </summary>
    private const string InstallRegistryPath = @"Software\RigRoom";
    internal const string ManifestUrl = "https://release-feed.example/api/latest";
    /// <summary>
    /// ParseOnlineRelease rejects any download URL whose host differs from this
    /// (case-insensitively) or whose path differs from WindowsDownloadPath (exactly).
    /// </summary>
    private const string ReleaseHost = "release-feed.example";
    private const string WindowsDownloadPath = "/download/windows";
    /// <summary>
    /// Inclusive bounds on the manifest's "size"; a release outside 1,000,000–350,000,000 bytes is
    /// rejected before any download.
    /// </summary>
    private const long MinimumInstallerBytes = 1_000_000L;
    private const long MaximumInstallerBytes = 350_000_000L;
    /// <summary>
    /// Shared by the manifest check and the installer download; the manifest check adds its own
    /// 20-second cancellation on top of this timeout.
    /// </summary>
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromMinutes(8) };

    /// <summary>
    /// Every user-visible string passes through here so DesktopLocalization can pick the one
    /// matching the current language.
    /// </summary>
    private static string T(string korean, string english, string chinese, string japanese) => DesktopLocalization.Text(korean, english, chinese, japanese);

    /// <summary>
    /// Resolved on every access: registry ExecutablePath first, then InstallDirectory plus
    /// RigRoom.exe, then the default under LocalApplicationData\Programs. Because it is recomputed
    /// each time, a path just written by PersistStableInstallation is used immediately.
    /// </summary>
    public static string StableExecutablePath
    {
        get
        {
            try
            {
                using var key = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(InstallRegistryPath);
                // A missing key makes key null, so both checks fail and the default path is
                // returned; whitespace-only values are skipped the same way.
                if (key?.GetValue("ExecutablePath") is string executable &&
                    !string.IsNullOrWhiteSpace(executable))
                    return Path.GetFullPath(executable);
                if (key?.GetValue("InstallDirectory") is string installDirectory &&
                    !string.IsNullOrWhiteSpace(installDirectory))
                    return Path.Combine(Path.GetFullPath(installDirectory), "RigRoom.exe");
            }
            catch (Exception error) when (error is IOException or UnauthorizedAccessException or ArgumentException)
            {
            }

            return Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "Programs",
                "RigRoom",
                "RigRoom.exe");
        }
    }

    /// <summary>
    /// Uses the informational version without its "+" metadata (e.g. "1.4.2+77" gives "1.4.2"),
    /// then the assembly version's first three parts, then a localized development-build label.
    /// </summary>
    public static string DisplayVersion =>
        NormalizeVersion(Assembly.GetEntryAssembly()?.GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion) ??
        Assembly.GetEntryAssembly()?.GetName().Version?.ToString(3) ?? T("개발 빌드", "Development build", "开发版本", "開発ビルド");

    /// <summary>
    /// Yields 0 when the informational version lacks digits after "+", so any positive online build
    /// counts as mandatory for such a build.
    /// </summary>
    internal static long CurrentBuild =>
        ParseBuild(Assembly.GetEntryAssembly()?.GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion);

    /// <summary>
    /// False when ProcessPath is null, because PathsEqual rejects null or blank paths.
    /// </summary>
    public static bool IsRunningFromStablePath =>
        PathsEqual(Environment.ProcessPath, StableExecutablePath);

    /// <summary>RigRoom.exe --apply-update target.exe processId [--startup true|false].</summary>
    public static bool TryApplyFromCommandLine(string[] args)
    {
        // Only 3 or 5 arguments qualify; with 5, a fourth argument other than "--startup" leaves
        // the startup setting untouched (see the check further down).
        if (args.Length != 3 && args.Length != 5 ||
            !string.Equals(args[0], ApplySwitch, StringComparison.Ordinal))
            return false;

        // Windows Forms is initialized here because this path can show message boxes before any
        // form exists.
        ApplicationConfiguration.Initialize();
        try
        {
            // The source is the running executable itself, i.e. the new version that StartApply
            // launched with the apply switch.
            var source = Environment.ProcessPath ?? throw new InvalidOperationException(T("업데이트 파일 위치를 확인할 수 없습니다.", "The update file could not be located.", "无法找到更新文件。", "更新ファイルの場所を確認できません。"));
            var target = Path.GetFullPath(args[1]);
            // The process id of the old instance must be a positive integer.
            if (!int.TryParse(args[2], out var parentId) || parentId <= 0)
                throw new InvalidOperationException(T("종료할 이전 버전을 확인할 수 없습니다.", "The previous version to close could not be identified.", "无法识别需要关闭的旧版本。", "終了する以前のバージョンを確認できません。"));
            // The target must equal StableExecutablePath after full-path normalization, ignoring
            // case; any other path is refused.
            if (!IsSafeTarget(target))
                throw new InvalidOperationException(T("RigRoom 설치 폴더 밖에는 업데이트할 수 없습니다.", "Updates can only be installed in the RigRoom installation folder.", "只能在 RigRoom 安装文件夹中安装更新。", "RigRoom のインストール先以外には更新できません。"));

            try
            {
                // GetProcessById throws ArgumentException when no process has this id, which the
                // catch below treats as already exited.
                using var old = Process.GetProcessById(parentId);
                // Mono's WaitForExit(timeout) returns false at once for a process that is not its child; the Exited event is watched.
                if (!old.WaitForExitAsync().Wait(30_000))
                    throw new TimeoutException(T("이전 RigRoom이 종료되지 않았습니다.", "The previous RigRoom process did not close.", "旧版 RigRoom 未能关闭。", "以前の RigRoom が終了しませんでした。"));
            }
            catch (ArgumentException)
            {
                // The previous process has already exited.
            }

            // Creates the install folder on a first install.
            Directory.CreateDirectory(Path.GetDirectoryName(target)!);
            // The copy goes to a sibling ".incoming" file and is hashed against the source before
            // the move, so the target is only ever replaced by a complete, matching copy.
            var incoming = target + ".incoming";
            File.Copy(source, incoming, true);
            if (!FilesMatch(source, incoming))
                throw new IOException(T("복사된 업데이트 파일 검증에 실패했습니다.", "The copied update file could not be verified.", "无法验证复制的更新文件。", "コピーした更新ファイルを検証できませんでした。"));
            // Overwriting move: after this line the target is the new version.
            File.Move(incoming, target, true);
            // Written after the move so the registry points at a file that exists;
            // InstalledVersion is read from the new file's FileVersion.
            PersistStableInstallation(target);
            // The startup choice is applied only when it was passed; without it the current
            // registration is left as is.
            if (args.Length == 5 && string.Equals(args[3], "--startup", StringComparison.Ordinal))
            {
                if (!bool.TryParse(args[4], out var startupEnabled))
                    throw new InvalidOperationException(T("자동 시작 선택을 확인할 수 없습니다.", "The startup choice could not be read.", "无法读取自动启动选项。", "自動起動の選択を確認できませんでした。"));
                var startupApplied = startupEnabled
                    ? StartupRegistration.EnsureForCurrentUser(target)
                    : StartupRegistration.DisableForCurrentUser();
                // A failed startup change only warns; the install still counts as done and the new
                // version is launched below.
                if (!startupApplied)
                    MessageBox.Show(
                        T("설치는 완료됐지만 Windows 시작프로그램 설정을 적용하지 못했습니다. 작업 관리자 > 시작프로그램 앱에서 직접 변경해 주세요.", "Installation completed, but the Windows startup choice could not be applied. Change it in Task Manager > Startup apps.", "安装已完成，但无法应用 Windows 启动选项。请在任务管理器 > 启动应用中更改。", "インストールは完了しましたが、Windows の自動起動設定を適用できませんでした。タスク マネージャー > スタートアップ アプリで変更してください。"),
                        T("RigRoom 자동 시작", "RigRoom startup", "RigRoom 自动启动", "RigRoom 自動起動"),
                        MessageBoxButtons.OK,
                        MessageBoxIcon.Warning);
            }
            // Starts the installed copy from its own folder; this applying process then returns
            // true and ends.
            Process.Start(new ProcessStartInfo
            {
                FileName = target,
                WorkingDirectory = Path.GetDirectoryName(target)!,
                UseShellExecute = true
            });
        }
        catch (Exception error)
        {
            // Every exception type is caught, logged and shown, and the method still returns true,
            // so a recognized apply request never falls through to normal startup.
            TryWriteLog(error);
            MessageBox.Show(T("업데이트를 적용하지 못했습니다.\n\n" + error.Message, "The update could not be installed.\n\n" + error.Message, "无法安装更新。\n\n" + error.Message, "更新を適用できませんでした。\n\n" + error.Message), T("RigRoom 업데이트", "RigRoom update", "RigRoom 更新", "RigRoom の更新"), MessageBoxButtons.OK, MessageBoxIcon.Error);
        }

        return true;
    }

    internal static void ReportCompletedOnlineUpdate(string[] args)
    {
        // The option name is matched ignoring case and must be followed by a path argument.
        var resultIndex = Array.FindIndex(args, value => string.Equals(value, "--update-result", StringComparison.OrdinalIgnoreCase));
        if (resultIndex < 0 || resultIndex + 1 >= args.Length) return;
        // The path must resolve into the Updates folder and end in .json; otherwise nothing is
        // reported.
        var resultPath = Path.GetFullPath(args[resultIndex + 1]);
        if (!IsSafeUpdateResultPath(resultPath)) return;

        try
        {
            // No result file means there is nothing to report.
            if (!File.Exists(resultPath)) return;
            var result = System.Text.Json.JsonSerializer.Deserialize<UpdateInstallResult>(File.ReadAllText(resultPath))
                ?? throw new InvalidOperationException("The update result is incomplete.");
            // Success needs all four conditions. Example: expected 120 and actual 120, but the
            // running CurrentBuild is 118, gives a failure whose message is result.Error, or, if
            // that is null, the built message.
            if (!result.Success || result.ExpectedBuild <= 0 || result.ActualBuild != result.ExpectedBuild || CurrentBuild != result.ActualBuild)
                throw new InvalidOperationException(result.Error ?? $"Expected build {result.ExpectedBuild}, but build {CurrentBuild} started.");
        }
        catch (Exception error) when (error is IOException or System.Text.Json.JsonException or InvalidOperationException or UnauthorizedAccessException)
        {
            TryWriteLog(error);
            MessageBox.Show(T("업데이트를 적용하지 못했습니다.\n\n" + error.Message, "The update could not be installed.\n\n" + error.Message, "无法安装更新。\n\n" + error.Message, "更新を適用できませんでした。\n\n" + error.Message), T("RigRoom 업데이트", "RigRoom update", "RigRoom 更新", "RigRoom の更新"), MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
    }
    /// <summary>Copies this portable executable to the stable user-account installation path and starts it.</summary>
    public static bool InstallCurrent(IWin32Window owner)
    {
        // Without a known process path there is nothing to copy, so the method returns false
        // silently.
        var source = Environment.ProcessPath;
        if (string.IsNullOrWhiteSpace(source)) return false;
        if (IsRunningFromStablePath)
        {
            MessageBox.Show(T("이미 이 PC에 설치되어 있습니다.", "RigRoom is already installed on this PC.", "此电脑上已安装 RigRoom。", "この PC にはすでに RigRoom がインストールされています。"), "RigRoom", MessageBoxButtons.OK, MessageBoxIcon.Information);
            return false;
        }

        if (MessageBox.Show(
            T($"RigRoom {DisplayVersion}을 이 PC에 설치합니다.\n\n설치 위치\n{StableExecutablePath}\n\n등록 정보와 설정은 그대로 유지됩니다.", $"Install RigRoom {DisplayVersion} on this PC.\n\nInstallation location\n{StableExecutablePath}\n\nYour pairings and settings will be kept.", $"在此电脑上安装 RigRoom {DisplayVersion}。\n\n安装位置\n{StableExecutablePath}\n\n已配对设备和设置将保留。", $"この PC に RigRoom {DisplayVersion} をインストールします。\n\nインストール先\n{StableExecutablePath}\n\n登録情報と設定は保持されます。"),
            T("RigRoom 설치", "Install RigRoom", "安装 RigRoom", "RigRoom をインストール"),
            MessageBoxButtons.OKCancel,
            MessageBoxIcon.Information) != DialogResult.OK)
            return false;

        // Yes enables startup at sign-in, No disables it, Cancel aborts the whole install.
        var startup = MessageBox.Show(
            T("Windows에 로그인할 때 RigRoom을 자동으로 시작할까요?\n\n나중에는 작업 관리자 > 시작프로그램 앱에서 변경할 수 있습니다.", "Start RigRoom automatically when you sign in to Windows?\n\nYou can change this later in Task Manager > Startup apps.", "登录 Windows 时自动启动 RigRoom 吗？\n\n以后可在任务管理器 > 启动应用中更改。", "Windows へのサインイン時に RigRoom を自動起動しますか？\n\n後でタスク マネージャー > スタートアップ アプリから変更できます。"),
            T("자동 시작 선택", "Choose startup behavior", "选择启动方式", "自動起動の選択"),
            MessageBoxButtons.YesNoCancel,
            MessageBoxIcon.Question);
        if (startup == DialogResult.Cancel)
            return false;

        // currentExecutable is true, so StartApply skips the newer-build check; this copies the
        // running executable to the stable path.
        return StartApply(source, StableExecutablePath, true, owner, startup == DialogResult.Yes);
    }

    /// <summary>Installs a downloaded RigRoom executable or setup program chosen by the user.</summary>
    public static bool ChooseAndInstallUpdate(IWin32Window owner)
    {
        using var dialog = new OpenFileDialog
        {
            Title = T("새 RigRoom 버전 선택", "Select a new RigRoom version", "选择新版本的 RigRoom", "新しい RigRoom を選択"),
            Filter = T("RigRoom 업데이트 (*.exe)", "RigRoom update (*.exe)", "RigRoom 更新 (*.exe)", "RigRoom 更新 (*.exe)") + "|*.exe",
            CheckFileExists = true,
            Multiselect = false
        };
        if (dialog.ShowDialog(owner) != DialogResult.OK) return false;
        // A file whose ProductName is exactly "RigRoom Setup" is launched as an installer;
        // anything else is treated as a RigRoom executable and checked by EnsureNewerRigRoom
        // inside StartApply.
        var product = FileVersionInfo.GetVersionInfo(dialog.FileName).ProductName;
        if (string.Equals(product, "RigRoom Setup", StringComparison.Ordinal))
            return StartSetupInstaller(dialog.FileName, owner);
        return StartApply(dialog.FileName, StableExecutablePath, false, owner);
    }

    /// <summary>Checks the online release manifest and installs the Windows update automatically.</summary>
    public static async Task<bool> CheckOnlineAndInstallAsync(IWin32Window owner, bool manual)
    {
        // Current and Failed results are shown only for manual checks; ExitRequested always exits
        // the app; only Started returns true.
        var attempt = await TryStartRequiredOnlineUpdateAsync(owner);
        if (attempt.State == OnlineUpdateState.Current && manual)
            RequiredUpdateDialog.ShowCurrent(owner, DisplayVersion);
        else if (attempt.State == OnlineUpdateState.Failed && manual)
            ShowOnlineUpdateFailure(attempt.Error!);
        else if (attempt.State == OnlineUpdateState.ExitRequested)
            Application.Exit();
        return attempt.State == OnlineUpdateState.Started;
    }

    /// <summary>
    /// Returns true when the running application may start. A failed check can be retried,
    /// while a newer release must be installed before the application continues.
    /// </summary>
    public static async Task<bool> EnforceOnlineAtStartupAsync(IWin32Window owner)
    {
        // Repeats until the build is current, an installer started, the user declined the update,
        // or the user declined a retry.
        while (true)
        {
            var attempt = await TryStartRequiredOnlineUpdateAsync(owner);
            if (attempt.State == OnlineUpdateState.Current) return true;
            if (attempt.State is OnlineUpdateState.Started or OnlineUpdateState.ExitRequested) return false;
            // Failed attempts always carry their exception, so Error is non-null here; refusing to
            // retry means startup must not continue.
            if (!RequiredUpdateDialog.Retry(owner, attempt.Error!.Message)) return false;
        }
    }

    /// <summary>
    /// Fetches and validates the manifest, compares builds, asks the user, downloads and verifies
    /// the installer, then starts it silently; the listed exception types become a Failed attempt
    /// instead of propagating.
    /// </summary>
    private static async Task<OnlineUpdateAttempt> TryStartRequiredOnlineUpdateAsync(IWin32Window owner)
    {
        try
        {
            // The 20-second limit covers only sending and parsing the manifest; the download uses
            // just the client timeout.
            using var checkTimeout = new CancellationTokenSource(TimeSpan.FromSeconds(20));
            using var request = new HttpRequestMessage(HttpMethod.Get, ManifestUrl);
            LordarioAccountService.ApplyAuthorization(request);
            using var response = await Http.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, checkTimeout.Token);
            response.EnsureSuccessStatusCode();
            using var manifestStream = await response.Content.ReadAsStreamAsync();
            using var manifest = await JsonDocument.ParseAsync(manifestStream, cancellationToken: checkTimeout.Token);
            var release = ParseOnlineRelease(manifest.RootElement);
            // A manifest with "windows": null means no release is published, which counts as
            // current.
            if (release is null) return new OnlineUpdateAttempt(OnlineUpdateState.Current);
            // Only a strictly higher online build triggers an update; equal builds count as
            // current.
            if (!IsMandatoryBuild(release.Build, CurrentBuild)) return new OnlineUpdateAttempt(OnlineUpdateState.Current);
            // Declining a required update yields ExitRequested, which both callers treat as not
            // continuing.
            if (!RequiredUpdateDialog.Ask(owner, release.Version, release.Build)) return new OnlineUpdateAttempt(OnlineUpdateState.ExitRequested);

            // The dialog runs DownloadAndVerifyAsync with a progress callback and returns either
            // an error or the verified installer path; the error is thrown here so the filtered
            // catch turns it into a Failed attempt.
            var download = RequiredUpdateDialog.Download(owner, release.Version, release.Build,
                progress => DownloadAndVerifyAsync(release, progress));
            if (download.Error is not null) throw download.Error;
            var installer = download.Installer ?? throw new IOException("The verified update installer is unavailable.");
            var startInfo = new ProcessStartInfo
            {
                FileName = installer,
                WorkingDirectory = Path.GetDirectoryName(installer)!,
                UseShellExecute = true,
                WindowStyle = ProcessWindowStyle.Hidden
            };
            // Installer arguments, in order: silent switch, language code, expected build, this
            // process id, result-file path.
            startInfo.ArgumentList.Add("--silent-update");
            startInfo.ArgumentList.Add(DesktopLocalization.CurrentCode);
            startInfo.ArgumentList.Add(release.Build.ToString(System.Globalization.CultureInfo.InvariantCulture));
            startInfo.ArgumentList.Add(Environment.ProcessId.ToString(System.Globalization.CultureInfo.InvariantCulture));
            // The result path comes from UpdateSession; ReportCompletedOnlineUpdate only accepts
            // .json files under this app's Updates folder.
            var resultPath = CreateUpdateResultPath(release.Build);
            startInfo.ArgumentList.Add(resultPath);
            // Started is returned only after WaitForInstallerReadyAsync completes; disposing the
            // Process handle does not stop the installer.
            using (Process.Start(startInfo) ?? throw new IOException("The update installer could not be started."))
                await Lordario.Updates.UpdateSession.WaitForInstallerReadyAsync("RigRoom", resultPath);
            return new OnlineUpdateAttempt(OnlineUpdateState.Started);
        }
        catch (Exception error) when (error is HttpRequestException or TaskCanceledException or IOException or InvalidOperationException or JsonException or System.Security.Cryptography.CryptographicException or System.ComponentModel.Win32Exception)
        {
            TryWriteLog(error);
            return new OnlineUpdateAttempt(OnlineUpdateState.Failed, error);
        }
    }

    private static void ShowOnlineUpdateFailure(Exception error)
    {
        MessageBox.Show(T("업데이트를 확인하거나 내려받지 못했습니다.\n\n" + error.Message, "The update could not be checked or downloaded.\n\n" + error.Message, "无法检查或下载更新。\n\n" + error.Message, "アップデートを確認またはダウンロードできませんでした。\n\n" + error.Message), T("RigRoom 업데이트", "RigRoom update", "RigRoom 更新", "RigRoom の更新"), MessageBoxButtons.OK, MessageBoxIcon.Warning);
    }

    /// <summary>
    /// Checks the manifest parser on an embedded sample and on a null release, plus the build
    /// comparison, ParseBuild, the dialog self-test and the hash-and-promote step; true only if
    /// every check passes.
    /// </summary>
    internal static bool OnlineSelfTest()
    {
        using var document = JsonDocument.Parse("""
            {"windows":{"version":"0.00.01","build":"2026090902","fileName":"RigRoom-Setup-v0.00.01.exe","size":164805524,"sha256":"aaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaa","url":"https://release-feed.example/download/windows"}}
            """);
        var release = ParseOnlineRelease(document.RootElement);
        using var empty = JsonDocument.Parse("""{"windows":null}""");
        return release!.Build == 2026090902 &&
            release.Size == 164805524 &&
            release.Url.Host == ReleaseHost &&
            release.Url.AbsolutePath == WindowsDownloadPath &&
            ParseOnlineRelease(empty.RootElement) is null &&
            IsMandatoryBuild(2026090902, 2026090901) &&
            !IsMandatoryBuild(2026090902, 2026090902) &&
            ParseBuild("0.00.01+20260909.02") == 2026090902 &&
            RequiredUpdateDialog.SelfTest() && VerifiedPromotionSelfTest();
    }

    /// <summary>
    /// Strictly greater; an equal build is never mandatory.
    /// </summary>
    internal static bool IsMandatoryBuild(long onlineBuild, long currentBuild) => onlineBuild > currentBuild;

    /// <summary>
    /// Sha256 holds 64 lowercase hex digits and FileName holds only the file name, as produced by
    /// ParseOnlineRelease.
    /// </summary>
    private sealed record OnlineRelease(string Version, long Build, string FileName, long Size, string Sha256, Uri Url);
    /// <summary>
    /// Shape of the result JSON read by ReportCompletedOnlineUpdate.
    /// </summary>
    private sealed record UpdateInstallResult(bool Success, long ExpectedBuild, long ActualBuild, string? Error);

    private enum OnlineUpdateState
    {
        Current,
        Started,
        ExitRequested,
        Failed
    }

    private sealed record OnlineUpdateAttempt(OnlineUpdateState State, Exception? Error = null);

    /// <summary>
    /// Every validation failure throws InvalidOperationException; a missing "windows" property
    /// throws, while an explicit null returns null (no release).
    /// </summary>
    private static OnlineRelease? ParseOnlineRelease(JsonElement root)
    {
        if (!root.TryGetProperty("windows", out var release)) throw new InvalidOperationException("The Windows release is missing from the update manifest.");
        if (release.ValueKind == JsonValueKind.Null) return null;
        var version = RequiredString(release, "version");
        var fileName = RequiredString(release, "fileName");
        // The name must end in .exe (any case) and have a file-name part; only that part is kept,
        // so "sub/RigRoom-Setup.exe" becomes "RigRoom-Setup.exe".
        if (!string.Equals(Path.GetExtension(fileName), ".exe", StringComparison.OrdinalIgnoreCase) || string.IsNullOrWhiteSpace(Path.GetFileName(fileName)))
            throw new InvalidOperationException("The update installer name is invalid.");
        var sha = RequiredString(release, "sha256").ToLowerInvariant();
        // Exactly 64 hex digits, the length of a SHA-256 digest written as hex.
        if (sha.Length != 64 || sha.Any(value => !Uri.IsHexDigit(value))) throw new InvalidOperationException("The update checksum is invalid.");
        // A missing or unparsable build gives 0, which is rejected on the next line.
        var build = ParseManifestBuild(release);
        if (build <= 0) throw new InvalidOperationException("The update build number is invalid.");
        // Unlike "build", "size" must be a JSON number that fits Int64; a numeric string is
        // rejected.
        if (!release.TryGetProperty("size", out var size) || !size.TryGetInt64(out var fileSize) ||
            fileSize < MinimumInstallerBytes || fileSize > MaximumInstallerBytes)
            throw new InvalidOperationException("The update size is outside the permitted range.");
        if (!Uri.TryCreate(RequiredString(release, "url"), UriKind.Absolute, out var url) ||
            !string.Equals(url.Scheme, Uri.UriSchemeHttps, StringComparison.OrdinalIgnoreCase) ||
            !string.Equals(url.Host, ReleaseHost, StringComparison.OrdinalIgnoreCase) ||
            !string.Equals(url.AbsolutePath, WindowsDownloadPath, StringComparison.Ordinal))
            throw new InvalidOperationException("The update download address is not permitted.");
        return new OnlineRelease(version, build, Path.GetFileName(fileName), fileSize, sha, url);
    }

    /// <summary>
    /// Streams the installer into a unique ".download" file, checks its length and SHA-256, renames
    /// it to its final unique name and returns that path.
    /// </summary>
    private static async Task<string> DownloadAndVerifyAsync(OnlineRelease release, IProgress<int>? progress = null)
    {
        // The same folder IsSafeUpdateResultPath uses as its root.
        var directory = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "LORDARIO", "RigRoom", "Updates");
        Directory.CreateDirectory(directory);
        // Each attempt gets GUID-based names, so repeated attempts never reuse a path and
        // CreateNew below does not fail on leftovers.
        var (target, incoming) = CreateAttemptPaths(directory, release.FileName, release.Build);
        try
        {
            using var request = new HttpRequestMessage(HttpMethod.Get, release.Url);
            LordarioAccountService.ApplyAuthorization(request);
            using var response = await Http.SendAsync(request, HttpCompletionOption.ResponseHeadersRead);
            response.EnsureSuccessStatusCode();
            // Content-Length is checked only when the server sends it; the written length is
            // checked again after the copy.
            var expectedLength = response.Content.Headers.ContentLength;
            if (expectedLength is { } length && length != release.Size)
                throw new IOException("The downloaded update size does not match the release manifest.");
            using (var input = await response.Content.ReadAsStreamAsync())
            using (var output = new FileStream(incoming, FileMode.CreateNew, FileAccess.Write, FileShare.None, 1_048_576, true))
            {
                var buffer = new byte[1_048_576];
                long received = 0;
                while (true)
                {
                    var count = await input.ReadAsync(buffer.AsMemory());
                    if (count == 0) break;
                    await output.WriteAsync(buffer.AsMemory(0, count));
                    received += count;
                    // Percent is received*100/size, clamped to 0–100; e.g. 50,000,000 of
                    // 200,000,000 bytes reports 25. Math.Max only guards division by zero, since
                    // parsed sizes are at least 1,000,000.
                    progress?.Report((int)Math.Clamp(received * 100 / Math.Max(1, release.Size), 0, 100));
                }
            }
            var info = new FileInfo(incoming);
            // Catches a short body when no Content-Length was given, and any body longer than the
            // manifest size.
            if (info.Length != release.Size) throw new IOException("The downloaded update is incomplete.");

            // The file is renamed to the returned name only after its hash matches.
            await VerifyAndPromoteAsync(incoming, target, release.Sha256);
            progress?.Report(100);
            // Pruning runs only after a successful download and never deletes the file just
            // verified.
            PruneOldUpdates(directory, target);
            return target;
        }
        finally
        {
            // Removes a partial or unverified ".download" file after any failure; after a
            // successful rename the file no longer exists, so nothing is deleted.
            try { if (File.Exists(incoming)) File.Delete(incoming); }
            catch { }
        }
    }

    /// <summary>
    /// Example: "RigRoom-Setup.exe" with build 42 gives "RigRoom-Setup-42-&lt;32 hex
    /// digits&gt;.exe", and the incoming path adds ".download".
    /// </summary>
    private static (string Target, string Incoming) CreateAttemptPaths(string directory, string fileName, long build)
    {
        var baseName = Path.GetFileNameWithoutExtension(fileName);
        var target = Path.Combine(directory, $"{baseName}-{build}-{Guid.NewGuid():N}.exe");
        return (target, target + ".download");
    }

    private static async Task VerifyAndPromoteAsync(string incoming, string target, string expectedSha256)
    {
        using (var verify = File.OpenRead(incoming))
        {
            // The digest is turned to lowercase hex and back to bytes, then compared with the
            // expected digest in constant time.
            var actualHash = Convert.ToHexString(await SHA256.HashDataAsync(verify)).ToLowerInvariant();
            if (!CryptographicOperations.FixedTimeEquals(Convert.FromHexString(actualHash), Convert.FromHexString(expectedSha256)))
                throw new System.Security.Cryptography.CryptographicException("The downloaded update failed SHA-256 verification.");
        }
        // A move without overwrite; the unique target name means no existing file is expected
        // there.
        File.Move(incoming, target);
    }

    /// <summary>
    /// Builds two attempt paths from the same inputs to confirm their names differ, then promotes a
    /// known payload and checks the result. Any exception counts as failure, and the temporary
    /// folder is always deleted.
    /// </summary>
    private static bool VerifiedPromotionSelfTest()
    {
        var directory = Path.Combine(Path.GetTempPath(), "RigRoom-UpdatePromotion-" + Guid.NewGuid().ToString("N"));
        try
        {
            Directory.CreateDirectory(directory);
            var first = CreateAttemptPaths(directory, "RigRoom-Setup.exe", 2026091306);
            var second = CreateAttemptPaths(directory, "RigRoom-Setup.exe", 2026091306);
            var payload = Encoding.UTF8.GetBytes("RigRoom verified update promotion");
            File.WriteAllBytes(first.Incoming, payload);
            var hash = Convert.ToHexString(SHA256.HashData(payload)).ToLowerInvariant();
            VerifyAndPromoteAsync(first.Incoming, first.Target, hash).GetAwaiter().GetResult();
            return first.Target != second.Target &&
                first.Incoming != second.Incoming &&
                File.Exists(first.Target) &&
                !File.Exists(first.Incoming) &&
                File.ReadAllBytes(first.Target).SequenceEqual(payload);

        }
        catch { return false; }
        finally { try { if (Directory.Exists(directory)) Directory.Delete(directory, true); } catch { } }
    }

    /// <summary>
    /// Deletes files matching the pattern, including leftover ".download" files through the
    /// trailing wildcard, except the current installer. Only manifest names starting
    /// "RigRoom-Setup-" are ever pruned. Errors on single files or on the listing are ignored.
    /// </summary>
    private static void PruneOldUpdates(string directory, string current)
    {
        try
        {
            foreach (var file in Directory.EnumerateFiles(directory, "RigRoom-Setup-*.exe*"))
            {
                if (string.Equals(file, current, StringComparison.OrdinalIgnoreCase)) continue;
                try
                {
                    var info = new FileInfo(file);
                    // Files last written within the past two days are kept.
                    if (info.LastWriteTimeUtc < DateTime.UtcNow.AddDays(-2)) info.Delete();
                }
                catch (Exception error) when (error is IOException or UnauthorizedAccessException)
                {
                }
            }
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException) { }
    }

    private static string RequiredString(JsonElement parent, string name)
    {
        // A non-string value or one that is only whitespace counts as missing.
        if (!parent.TryGetProperty(name, out var value) || value.ValueKind != JsonValueKind.String || string.IsNullOrWhiteSpace(value.GetString()))
            throw new InvalidOperationException("The update manifest field '" + name + "' is missing.");
        return value.GetString()!;
    }

    private static long ParseManifestBuild(JsonElement release)
    {
        if (!release.TryGetProperty("build", out var value)) return 0;
        if (value.ValueKind == JsonValueKind.Number && value.TryGetInt64(out var number)) return number;
        // Accepts a JSON number or a numeric string; anything else returns 0, which
        // ParseOnlineRelease rejects.
        return value.ValueKind == JsonValueKind.String && long.TryParse(value.GetString(), out number) ? number : 0;
    }

    /// <summary>
    /// Keeps only the digits after the first '+': "1.4.2+build.7-3" gives "73", so 73. Returns 0
    /// with no '+', a trailing '+', no digits, or too many digits for a long. Because digits are
    /// never signed, the result is never negative.
    /// </summary>
    private static long ParseBuild(string? informationalVersion)
    {
        if (string.IsNullOrWhiteSpace(informationalVersion)) return 0;
        var separator = informationalVersion.IndexOf('+');
        if (separator < 0 || separator == informationalVersion.Length - 1) return 0;
        return long.TryParse(new string(informationalVersion[(separator + 1)..].Where(char.IsDigit).ToArray()), out var build) ? build : 0;
    }

    private static string FormatBytes(long bytes) => $"{bytes / 1024d / 1024d:0.0} MB";

    /// <summary>Runs the chosen or current RigRoom executable with --apply-update, then closes this instance.</summary>
    private static bool StartApply(string sourcePath, string target, bool currentExecutable, IWin32Window owner, bool? startup = null)
    {
        try
        {
            var source = Path.GetFullPath(sourcePath);
            // Files the user chose must be RigRoom and newer; copying the running executable skips
            // this check.
            if (!currentExecutable)
                EnsureNewerRigRoom(source, CurrentBuild);
            var startInfo = new ProcessStartInfo
            {
                FileName = source,
                WorkingDirectory = Path.GetDirectoryName(source)!,
                UseShellExecute = true
            };
            startInfo.ArgumentList.Add(ApplySwitch);
            startInfo.ArgumentList.Add(target);
            startInfo.ArgumentList.Add(Environment.ProcessId.ToString(System.Globalization.CultureInfo.InvariantCulture));
            // Only a non-null choice is passed on; ChooseAndInstallUpdate passes none, so the
            // startup setting stays unchanged.
            if (startup is { } startupEnabled)
            {
                startInfo.ArgumentList.Add("--startup");
                startInfo.ArgumentList.Add(startupEnabled ? "true" : "false");
            }
            // The handle is disposed at once; only a successful start matters, and a null result
            // counts as failure.
            using (Process.Start(startInfo) ?? throw new IOException(T("업데이트를 시작하지 못했습니다.", "The update could not be started.", "无法启动更新。", "更新を開始できませんでした。")))
            {
            }
            Application.Exit();
            return true;
        }
        catch (Exception error) when (error is InvalidOperationException or IOException or ArgumentException or System.ComponentModel.Win32Exception)
        {
            TryWriteLog(error);
            MessageBox.Show(owner, error.Message, T("RigRoom 업데이트", "RigRoom update", "RigRoom 更新", "RigRoom の更新"), MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return false;
        }
    }

    /// <summary>Refuses a chosen update file that is not RigRoom or not newer than this build.</summary>
    internal static void EnsureNewerRigRoom(string path, long currentBuild)
    {
        var info = FileVersionInfo.GetVersionInfo(path);
        if (!string.Equals(info.ProductName, "RigRoom", StringComparison.Ordinal))
            throw new InvalidOperationException(T("선택한 파일은 RigRoom 업데이트가 아닙니다.", "The selected file is not a RigRoom update.", "所选文件不是 RigRoom 更新。", "選択したファイルは RigRoom の更新ではありません。"));
        if (ParseBuild(info.ProductVersion) <= currentBuild)
            throw new InvalidOperationException(T("선택한 RigRoom은 현재 빌드보다 새 버전이 아닙니다.", "The selected RigRoom is not newer than the current build.", "所选 RigRoom 并不比当前版本更新。", "選択した RigRoom は現在のビルドより新しくありません。"));
    }

    private static bool StartSetupInstaller(string candidatePath, IWin32Window owner)
    {
        try
        {
            var candidate = ParseFileVersion(FileVersionInfo.GetVersionInfo(candidatePath).FileVersion) ??
                throw new InvalidOperationException(T("설치 파일의 빌드 번호를 확인할 수 없습니다.", "The installer build number could not be determined.", "无法确定安装程序的内部版本号。", "インストーラーのビルド番号を確認できませんでした。"));
            // A current version that is missing or unparsable becomes 0.0, so any parseable
            // candidate version counts as newer.
            var currentVersion = ParseFileVersion(FileVersionInfo.GetVersionInfo(Environment.ProcessPath!).FileVersion) ?? new Version(0, 0);
            if (candidate <= currentVersion)
                throw new InvalidOperationException(T("선택한 설치 파일은 현재 설치된 빌드보다 새 버전이 아닙니다. 공식 사이트에서 최신 설치 파일을 다시 받아주세요.", "The selected installer is not newer than the installed build. Download the latest installer again from the official site.", "所选安装程序并不比当前安装的版本更新。请从官方网站重新下载最新安装程序。", "選択したインストーラーは現在のビルドより新しくありません。公式サイトから最新のインストーラーを再度ダウンロードしてください。"));
            Process.Start(new ProcessStartInfo
            {
                FileName = Path.GetFullPath(candidatePath),
                WorkingDirectory = Path.GetDirectoryName(Path.GetFullPath(candidatePath))!,
                UseShellExecute = true
            });
            return true;
        }
        catch (Exception error) when (error is InvalidOperationException or IOException or System.ComponentModel.Win32Exception)
        {
            MessageBox.Show(error.Message, T("RigRoom 업데이트", "RigRoom update", "RigRoom 更新", "RigRoom の更新"), MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return false;
        }
    }

    private static Version? ParseFileVersion(string? value) =>
        Version.TryParse(value, out var version) ? version : null;

    private static string? NormalizeVersion(string? value)
    {
        if (string.IsNullOrWhiteSpace(value)) return null;
        var plus = value.IndexOf('+');
        // Returns the part before the first '+', or the whole value when there is none.
        return plus < 0 ? value : value[..plus];
    }

    private static bool IsSafeTarget(string target)
    {
        // Compared against StableExecutablePath as it resolves now, i.e. the registry value or the
        // default.
        var expected = Path.GetFullPath(StableExecutablePath);
        return PathsEqual(target, expected);
    }

    /// <summary>
    /// Both paths are normalized and compared ignoring case; a null or blank side gives false.
    /// </summary>
    private static bool PathsEqual(string? left, string? right) =>
        !string.IsNullOrWhiteSpace(left) && !string.IsNullOrWhiteSpace(right) &&
        string.Equals(Path.GetFullPath(left), Path.GetFullPath(right), StringComparison.OrdinalIgnoreCase);

    private static bool FilesMatch(string left, string right)
    {
        using var leftStream = File.OpenRead(left);
        using var rightStream = File.OpenRead(right);
        // The files count as equal when their SHA-256 digests match.
        return SHA256.HashData(leftStream).SequenceEqual(SHA256.HashData(rightStream));
    }

    private static void PersistStableInstallation(string target)
    {
        // CreateSubKey opens the key for writing, creating it if absent.
        using var key = Microsoft.Win32.Registry.CurrentUser.CreateSubKey(InstallRegistryPath, true)
            ?? throw new IOException(T("RigRoom 설치 정보를 저장할 수 없습니다.", "RigRoom installation information could not be saved.", "无法保存 RigRoom 安装信息。", "RigRoom のインストール情報を保存できませんでした。"));
        key.SetValue("InstallDirectory", Path.GetDirectoryName(target)!, Microsoft.Win32.RegistryValueKind.String);
        key.SetValue("ExecutablePath", target, Microsoft.Win32.RegistryValueKind.String);
        var version = FileVersionInfo.GetVersionInfo(target).FileVersion;
        if (!string.IsNullOrWhiteSpace(version))
            key.SetValue("InstalledVersion", version, Microsoft.Win32.RegistryValueKind.String);
    }

    /// <summary>
    /// Appends a timestamped entry to update.log beside the stable executable; every failure here
    /// is swallowed so logging cannot replace the error being reported.
    /// </summary>
    private static void TryWriteLog(Exception error)
    {
        try
        {
            var directory = Path.GetDirectoryName(StableExecutablePath)!;
            Directory.CreateDirectory(directory);
            File.AppendAllText(Path.Combine(directory, "update.log"), $"{DateTimeOffset.Now:O} {error}\n");
        }
        catch { }
    }

    private static string CreateUpdateResultPath(long build) =>
        Lordario.Updates.UpdateSession.CreateResultPath("RigRoom", build);

    private static bool IsSafeUpdateResultPath(string path)
    {
        // The root is normalized to end in exactly one separator, so a sibling folder such as
        // "UpdatesOld" does not pass the prefix check.
        var root = Path.GetFullPath(Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "LORDARIO",
            "RigRoom",
            "Updates")).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
        return path.StartsWith(root, StringComparison.OrdinalIgnoreCase) &&
            string.Equals(Path.GetExtension(path), ".json", StringComparison.OrdinalIgnoreCase);
    }
}
