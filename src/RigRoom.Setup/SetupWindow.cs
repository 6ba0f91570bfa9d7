using System.Diagnostics;
using System.IO.Compression;
using Lordario.Updates;
using Microsoft.Win32;
using RigRoom.Desktop;

namespace RigRoom.Setup;

internal sealed class SetupWindow : Form
{
    private const string Product = "RigRoom";
    private const string ExecutableName = "RigRoom.exe";
    private const string InstallRegistryPath = @"Software\RigRoom";
    private const string PayloadResourceName = "RigRoom.Setup.payload.zip";

    // Korean and Japanese are written here; the other languages come from SetupExtraLocalization.Translate.
    private static readonly IReadOnlyDictionary<string, string[]> Written = new Dictionary<string, string[]>(StringComparer.Ordinal)
    {
        ["Install PC control"] = new[] { "PC 제어 설치", "PC コントロールをインストール" },
        ["Update RigRoom"] = new[] { "RigRoom 업데이트", "RigRoom を更新" },
        ["Install location"] = new[] { "설치 위치", "インストール先" },
        ["Browse"] = new[] { "찾아보기", "参照" },
        ["Start after Windows sign-in"] = new[] { "Windows 로그인 후 시작", "Windows サインイン後に起動" },
        ["You can change this later in Task Manager."] = new[] { "나중에 작업 관리자에서 변경할 수 있습니다.", "後でタスク マネージャーで変更できます。" },
        ["Create desktop shortcut"] = new[] { "바탕 화면 바로 가기 만들기", "デスクトップにショートカットを作成" },
        ["A Start menu shortcut is always created."] = new[] { "시작 메뉴 바로 가기는 항상 만들어집니다.", "スタート メニューのショートカットは常に作成されます。" },
        ["Windows may require confirmation after setup."] = new[] { "설치 후 Windows에서 확인을 요청할 수 있습니다.", "セットアップ後に Windows が確認を求める場合があります。" },
        ["Start installation"] = new[] { "설치 시작", "インストールを開始" },
        ["Start update"] = new[] { "업데이트 시작", "更新を開始" },
        ["Repair RigRoom"] = new[] { "RigRoom 복구", "RigRoom を修復" },
        ["Reinstall"] = new[] { "다시 설치", "再インストール" },
        ["Check the installation location."] = new[] { "설치 위치를 확인해 주세요.", "インストール先を確認してください。" },
    };

    private readonly string _language;
    private readonly TextBox _location;
    private readonly CheckBox _startup;
    private readonly CheckBox _desktopShortcut;

    public SetupWindow(string language)
    {
        _language = language;
        var installed = ReadInstallation();
        var action = ChooseAction(installed.Recorded, installed.Present, installed.Build, SetupBuild);

        Text = "RigRoom Setup";
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MaximizeBox = false;
        StartPosition = FormStartPosition.CenterScreen;
        ClientSize = new Size(540, 310);

        var heading = new Label
        {
            Text = T(action == "Start update" ? "Update RigRoom" : "Install PC control"),
            Font = new Font(Font.FontFamily, 14f, FontStyle.Bold),
            AutoSize = true,
            Location = new Point(20, 16),
        };
        var locationLabel = new Label { Text = T("Install location"), AutoSize = true, Location = new Point(20, 62) };
        _location = new TextBox { Text = installed.Directory, Location = new Point(20, 84), Width = 390 };
        var browse = new Button { Text = T("Browse"), Location = new Point(420, 82), Size = new Size(100, 26) };
        browse.Click += (_, _) =>
        {
            if (WindowsFolderPicker.Pick(this, _location.Text) is { } chosen) _location.Text = chosen;
        };
        _startup = new CheckBox
        {
            Text = T("Start after Windows sign-in"),
            AutoSize = true,
            Location = new Point(20, 124),
            Checked = !installed.Present || StartupRegistration.IsEnabledForCurrentUser(),
        };
        var startupNote = new Label { Text = T("You can change this later in Task Manager."), ForeColor = SystemColors.GrayText, AutoSize = true, Location = new Point(38, 148) };
        _desktopShortcut = new CheckBox { Text = T("Create desktop shortcut"), AutoSize = true, Location = new Point(20, 176), Checked = true };
        var shortcutNote = new Label { Text = T("A Start menu shortcut is always created."), ForeColor = SystemColors.GrayText, AutoSize = true, Location = new Point(38, 200) };
        var confirmNote = new Label { Text = T("Windows may require confirmation after setup."), AutoSize = true, Location = new Point(20, 234) };
        var install = new Button { Text = T(action), Location = new Point(340, 264), Size = new Size(180, 32) };
        install.Click += async (_, _) => await InstallAsync();

        Controls.AddRange(new Control[] { heading, locationLabel, _location, browse, _startup, startupNote, _desktopShortcut, shortcutNote, confirmNote, install });
        AcceptButton = install;
    }

    internal static long SetupBuild => UpdateSession.AssemblyBuild(typeof(SetupWindow).Assembly);

    private static string DefaultDirectory => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Programs", Product);

    private string T(string english) => _language switch
    {
        "ko" => Written.TryGetValue(english, out var korean) ? korean[0] : english,
        "ja" => Written.TryGetValue(english, out var japanese) ? japanese[1] : english,
        _ => SetupExtraLocalization.Translate(_language, english),
    };

    internal sealed record Installation(bool Recorded, string Directory, bool Present, long Build);

    /// <summary>What is installed, as ApplicationUpdater records it in HKCU\Software\RigRoom.</summary>
    internal static Installation ReadInstallation()
    {
        string? directory = null;
        try
        {
            using var key = Registry.CurrentUser.OpenSubKey(InstallRegistryPath);
            if (key?.GetValue("ExecutablePath") is string executable && !string.IsNullOrWhiteSpace(executable))
                directory = Path.GetDirectoryName(Path.GetFullPath(executable));
            else if (key?.GetValue("InstallDirectory") is string installDirectory && !string.IsNullOrWhiteSpace(installDirectory))
                directory = Path.GetFullPath(installDirectory);
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException or ArgumentException)
        {
        }
        var target = Path.Combine(directory ?? DefaultDirectory, ExecutableName);
        var present = File.Exists(target);
        return new Installation(directory is not null, directory ?? DefaultDirectory, present, present ? BuildOf(target) : 0);
    }

    /// <summary>The build after the '+' of an executable's product (informational) version; 0 when unknown.</summary>
    internal static long BuildOf(string executable)
    {
        var version = FileVersionInfo.GetVersionInfo(executable).ProductVersion;
        var plus = version?.IndexOf('+') ?? -1;
        return plus >= 0 && long.TryParse(version!.Substring(plus + 1).Replace(".", ""),
            System.Globalization.NumberStyles.None, System.Globalization.CultureInfo.InvariantCulture, out var build) ? build : 0;
    }

    /// <summary>The button's text for what is installed: nothing, an older build, this build, or a newer or unknown one.</summary>
    internal static string ChooseAction(bool recorded, bool present, long installedBuild, long setupBuild) =>
        !present ? (recorded ? "Repair RigRoom" : "Start installation")
        : installedBuild > 0 && installedBuild < setupBuild ? "Start update"
        : installedBuild == setupBuild ? "Repair RigRoom"
        : "Reinstall";

    private async Task InstallAsync()
    {
        var directory = _location.Text.Trim();
        if (!WindowsFolderPicker.IsValidLocation(directory))
        {
            MessageBox.Show(this, T("Check the installation location."), Text, MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return;
        }
        directory = Path.GetFullPath(directory).TrimEnd(Path.DirectorySeparatorChar);
        bool startup = _startup.Checked, desktopShortcut = _desktopShortcut.Checked;
        Enabled = false;
        UseWaitCursor = true;
        try
        {
            await Task.Run(() => InstallAsync(directory, startup, desktopShortcut));
            StartInstalled(directory);
            Enabled = true; // Mono ignores Close() on a disabled form.
            Close();
        }
        catch (Exception error)
        {
            UseWaitCursor = false;
            Enabled = true;
            MessageBox.Show(this, error.Message, Text, MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
    }

    /// <summary>Installs (or repairs) into the folder: stops what runs there, extracts the payload, records it, applies the choices.</summary>
    internal static async Task InstallAsync(string directory, bool startup, bool desktopShortcut)
    {
        await StopInstalledAsync(directory);
        using (var payload = OpenPayload()) ExtractPayload(payload, directory);
        var target = Path.Combine(directory, ExecutableName);
        RecordInstallation(directory);
        if (!(startup ? StartupRegistration.EnsureForCurrentUser(target) : StartupRegistration.DisableForCurrentUser()))
            throw new IOException("The Windows startup choice could not be saved.");
        if (OperatingSystem.IsWindows()) ApplyShortcuts(target, desktopShortcut);
    }

    /// <summary>--silent-update: replaces the installed RigRoom with this setup's payload through UpdateSession.</summary>
    internal static async Task ApplySilentUpdateAsync(string language, long expectedBuild, int parentId, string resultPath)
    {
        var directory = ReadInstallation().Directory;
        string[] files;
        using (var payload = OpenPayload())
        using (var archive = new ZipArchive(payload, ZipArchiveMode.Read))
            files = archive.Entries.Where(entry => entry.Name.Length > 0).Select(entry => entry.FullName).ToArray();
        await UpdateSession.ApplyAsync(
            Product,
            directory,
            ExecutableName,
            files,
            expectedBuild,
            parentId,
            resultPath,
            staging => Task.Run(() =>
            {
                using var payload = OpenPayload();
                ExtractPayload(payload, staging);
            }),
            () => StopInstalledAsync(directory),
            () => RecordInstallation(directory));
    }

    internal static Task ExtractPayloadForTestAsync(string directory) => Task.Run(() =>
    {
        using var payload = OpenPayload();
        ExtractPayload(payload, directory);
    });

    private static Stream OpenPayload() =>
        typeof(SetupWindow).Assembly.GetManifestResourceStream(PayloadResourceName)
        ?? throw new InvalidDataException("The setup payload is missing.");

    /// <summary>Writes every file of the payload zip under the directory (keeping execute permission off Windows).</summary>
    internal static void ExtractPayload(Stream payload, string directory)
    {
        var root = Path.GetFullPath(directory).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
        Directory.CreateDirectory(root);
        using var archive = new ZipArchive(payload, ZipArchiveMode.Read);
        foreach (var entry in archive.Entries)
        {
            var target = Path.GetFullPath(Path.Combine(root, entry.FullName));
            if (entry.Name.Length == 0)
            {
                Directory.CreateDirectory(target);
                continue;
            }
            Directory.CreateDirectory(Path.GetDirectoryName(target)!);
            entry.ExtractToFile(target, true);
            var mode = (entry.ExternalAttributes >> 16) & 0x1FF;
            if (!OperatingSystem.IsWindows() && (mode & 0x49) != 0)
                File.SetUnixFileMode(target, (UnixFileMode)mode);
        }
    }

    internal static void RecordInstallation(string directory)
    {
        var target = Path.Combine(directory, ExecutableName);
        using var key = Registry.CurrentUser.CreateSubKey(InstallRegistryPath, true)
            ?? throw new IOException("RigRoom installation information could not be saved.");
        key.SetValue("InstallDirectory", directory, RegistryValueKind.String);
        key.SetValue("ExecutablePath", target, RegistryValueKind.String);
        var version = FileVersionInfo.GetVersionInfo(target).FileVersion;
        if (!string.IsNullOrWhiteSpace(version))
            key.SetValue("InstalledVersion", version, RegistryValueKind.String);
    }

    private static void ApplyShortcuts(string target, bool desktop)
    {
        CreateShortcut(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Programs), Product + ".lnk"), target);
        var desktopLink = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory), Product + ".lnk");
        if (desktop) CreateShortcut(desktopLink, target);
        else if (File.Exists(desktopLink)) File.Delete(desktopLink);
    }

    private static void CreateShortcut(string path, string target)
    {
        var shell = Activator.CreateInstance(Type.GetTypeFromProgID("WScript.Shell", true)!)!;
        try
        {
            dynamic link = ((dynamic)shell).CreateShortcut(path);
            link.TargetPath = target;
            link.WorkingDirectory = Path.GetDirectoryName(target);
            link.IconLocation = target + ",0";
            link.Save();
        }
        finally
        {
            System.Runtime.InteropServices.Marshal.FinalReleaseComObject(shell);
        }
    }

    /// <summary>Stops RigRoom of that folder: asks the starter to stop, then ends what still runs from there.</summary>
    internal static async Task StopInstalledAsync(string directory)
    {
        var target = Path.Combine(directory, ExecutableName);
        if (!File.Exists(target)) return;
        using (var stop = Process.Start(new ProcessStartInfo(target, "--stop-starter") { WorkingDirectory = directory, UseShellExecute = false }))
            if (stop is not null) await stop.WaitForExitAsync().WaitAsync(TimeSpan.FromSeconds(30));

        var deadline = DateTime.UtcNow.AddSeconds(10);
        while (true)
        {
            var running = RunningFrom(directory);
            if (running.Count == 0) return;
            try
            {
                if (DateTime.UtcNow >= deadline.AddSeconds(15))
                    throw new IOException($"RigRoom is still running from {directory}.");
                if (DateTime.UtcNow >= deadline)
                    foreach (var process in running) process.Kill();
            }
            catch (Exception error) when (error is InvalidOperationException or System.ComponentModel.Win32Exception)
            {
                // It ended meanwhile.
            }
            finally
            {
                foreach (var process in running) process.Dispose();
            }
            await Task.Delay(250);
        }
    }

    private static List<Process> RunningFrom(string directory)
    {
        var running = new List<Process>();
        var self = Environment.ProcessId;
        foreach (var process in Process.GetProcesses())
        {
            try
            {
                if (process.Id != self && !process.HasExited && UpdateSession.ExecutablePath(process) is { } path &&
                    string.Equals(Path.GetDirectoryName(path), directory, StringComparison.OrdinalIgnoreCase))
                {
                    running.Add(process);
                    continue;
                }
            }
            catch (Exception error) when (error is InvalidOperationException or System.ComponentModel.Win32Exception or IOException or UnauthorizedAccessException)
            {
                // Ended meanwhile or not ours to inspect.
            }
            process.Dispose();
        }
        return running;
    }

    private static void StartInstalled(string directory) =>
        Process.Start(new ProcessStartInfo(Path.Combine(directory, ExecutableName))
        {
            WorkingDirectory = directory,
            UseShellExecute = true,
        })?.Dispose();
}
