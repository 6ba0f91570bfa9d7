/*
 * Builds borderless, dark-themed modal Windows Forms dialogs for the update flow: a two-button
 * required-update prompt, a retry prompt after a failed check, a one-button up-to-date notice, and
 * a download window with a progress bar. The prompts all go through ShowChoice, which lays out
 * labels and buttons on a window from CreateWindow and maps the primary button to OK, so callers
 * get true only when that button is chosen. Download runs a caller-supplied async operation once
 * its window is shown, drives the bar from its progress, blocks closing until it finishes, and
 * returns the installer path or the caught exception. Localized text passes through T, which picks
 * one of four language variants.
 */
using System;
using System.Globalization;
using System.Drawing;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace RigRoom.Desktop;

internal static class RequiredUpdateDialog
{
    /// <summary>
    /// Border also colours the progress track, and Accent colours both its fill and the top stripe
    /// drawn on each window.
    /// </summary>
    private static readonly Color Background = Color.FromArgb(10, 11, 14);
    private static readonly Color Surface = Color.FromArgb(20, 22, 28);
    private static readonly Color Border = Color.FromArgb(48, 52, 62);
    private static readonly Color Ink = Color.FromArgb(245, 246, 249);
    private static readonly Color Muted = Color.FromArgb(150, 155, 168);
    private static readonly Color Accent = Color.FromArgb(246, 40, 82);

    internal const string KoreanHeading = "필수 업데이트가 있습니다";

    /// <summary>
    /// Arguments come in Korean, English, Chinese, Japanese order, and DesktopLocalization.Text
    /// chooses among them.
    /// </summary>
    private static string T(string korean, string english, string chinese, string japanese)
    {
        return DesktopLocalization.Text(korean, english, chinese, japanese);
    }

    /// <summary>
    /// Returns false if FormatBuild stops splitting off the last two digits as a dot-separated
    /// suffix.
    /// </summary>
    internal static bool SelfTest()
    {
        return FormatBuild(2026_0913_05L) == "20260913.05";
    }

    /// <summary>
    /// Returns true only for the primary update button; the exit button, Escape or any other close
    /// yields false.
    /// </summary>
    public static bool Ask(IWin32Window? owner, string version, long build)
    {
        return ShowChoice(
            owner,
            T("RigRoom 필수 업데이트", "Required RigRoom update", "RigRoom 必需更新", "RigRoom 必須アップデート"),
            T(KoreanHeading, "A required update is ready", "有必需更新可用", "必須アップデートがあります"),
            T($"RigRoom {version} · build {FormatBuild(build)}을 설치해야 계속 사용할 수 있습니다.", $"Install RigRoom {version} · build {FormatBuild(build)} to continue.", $"需要安装 RigRoom {version} · build {FormatBuild(build)} 才能继续使用。", $"RigRoom {version} · build {FormatBuild(build)} をインストールすると引き続き使用できます。"),
            T("지금 업데이트", "Update now", "立即更新", "今すぐ更新"),
            T("프로그램 종료", "Exit RigRoom", "退出程序", "RigRoom を終了")) == DialogResult.OK;
    }

    /// <summary>
    /// The details text is appended after a blank line in every language variant; true means try
    /// again.
    /// </summary>
    public static bool Retry(IWin32Window? owner, string details)
    {
        return ShowChoice(
            owner,
            T("업데이트 확인 실패", "Update check failed", "更新检查失败", "アップデート確認失敗"),
            T("최신 상태를 확인하지 못했습니다", "The latest version could not be verified", "无法确认最新版本", "最新状態を確認できませんでした"),
            T("최신 상태를 확인해야 RigRoom을 사용할 수 있습니다.\n\n" + details, "RigRoom can be used after its latest status is verified.\n\n" + details, "确认 RigRoom 为最新版本后才能使用。\n\n" + details, "最新状態を確認後に RigRoom を使用できます。\n\n" + details),
            T("다시 시도", "Try again", "重试", "再試行"),
            T("프로그램 종료", "Exit RigRoom", "退出程序", "RigRoom を終了")) == DialogResult.OK;
    }

    /// <summary>
    /// Passing null as the secondary text leaves a single OK button, and the dialog result is
    /// ignored.
    /// </summary>
    public static void ShowCurrent(IWin32Window? owner, string version)
    {
        ShowChoice(
            owner,
            T("업데이트 확인", "Update check", "检查更新", "アップデート確認"),
            T("현재 최신 버전입니다", "RigRoom is up to date", "RigRoom 已是最新版本", "RigRoom は最新です"),
            T("설치된 RigRoom " + version + "은 LORDARIO 업데이트 서버의 최신 빌드입니다.", "Installed RigRoom " + version + " matches the latest LORDARIO release.", "已安装的 RigRoom " + version + " 与 LORDARIO 最新版本一致。", "インストール済みの RigRoom " + version + " は LORDARIO の最新リリースです。"),
            T("확인", "OK", "确定", "確認"),
            null);
    }

    /// <summary>
    /// The operation gets an IProgress&lt;int&gt; for percent complete and returns the installer
    /// path. Its result or exception is captured rather than propagated, so callers must inspect
    /// the returned record.
    /// </summary>
    public static RequiredUpdateDownloadResult Download(
        IWin32Window? owner,
        string version,
        long build,
        Func<IProgress<int>, Task<string>> operation)
    {
        using var dialog = CreateWindow(
            T("RigRoom 업데이트", "RigRoom update", "RigRoom 更新", "RigRoom の更新"),
            new Size(560, 282));

        var logo = CreateLogo(new Point(28, 28), new Size(46, 46));
        var eyebrow = CreateLabel("RIGROOM  /  UPDATE", new Point(94, 27), new Size(420, 20), 8.25f, FontStyle.Bold, Accent);
        var heading = CreateLabel(
            T("업데이트를 준비하고 있습니다", "Preparing the update", "正在准备更新", "アップデートを準備しています"),
            new Point(94, 50),
            new Size(420, 34),
            17, FontStyle.Bold, Ink);
        var versionText = CreateLabel(version + "  ·  BUILD " + FormatBuild(build), new Point(94, 88), new Size(420, 22), 9, FontStyle.Bold, Muted);
        var status = CreateLabel(T("설치 파일을 내려받는 중 · 0%", "Downloading installer · 0%", "正在下载安装程序 · 0%", "インストーラーをダウンロード中 · 0%"), new Point(28, 151), new Size(504, 24), 9.25f, FontStyle.Regular, Ink);
        // The track is 504 by 6 pixels, and fill sits inside it, starting at zero width and
        // growing with progress.
        var track = new Panel { Location = new Point(28, 184), Size = new Size(504, 6), BackColor = Border };
        var fill = new Panel { Location = Point.Empty, Size = new Size(0, 6), BackColor = Accent };
        track.Controls.Add(fill);
        var helper = CreateLabel(
            T("다운로드와 검증이 끝나면 자동으로 설치하고 다시 실행합니다.", "RigRoom will install and restart after download verification.", "下载并验证后将自动安装并重新启动。", "ダウンロードと検証後、自動的にインストールして再起動します。"),
            new Point(28, 209),
            new Size(504, 34),
            8.75f, FontStyle.Regular, Muted);

        dialog.Controls.AddRange(new Control[] { logo, eyebrow, heading, versionText, status, track, helper });

        // These locals are shared by the handlers below and the return after ShowDialog. They are
        // only touched on the UI thread because the async Shown handler resumes on the form's
        // synchronization context.
        string? installer = null;
        Exception? failure = null;
        bool running = true;
        // Values are clamped to 0..100 first: 150 fills the whole 504-pixel track, while 37 gives
        // 504*37/100 = 186 pixels after integer division.
        Action<int> renderProgress = value =>
        {
            int safeValue = Math.Clamp(value, 0, 100);
            fill.Width = track.ClientSize.Width * safeValue / 100;
            status.Text = T($"설치 파일을 내려받는 중 · {safeValue}%", $"Downloading installer · {safeValue}%", $"正在下载安装程序 · {safeValue}%", $"インストーラーをダウンロード中 · {safeValue}%");
        };
        // Cancels any close attempt while the operation is still running, so the window cannot be
        // dismissed mid-download.
        dialog.FormClosing += (_, eventArgs) =>
        {
            if (running)
            {
                eventArgs.Cancel = true;
            }
        };
        // Starting the work in Shown makes the window visible first. The handler is async void, so
        // exceptions are caught inside it rather than reaching the caller.
        dialog.Shown += async (_, _) =>
        {
            try
            {
                // Created on the UI thread so each report is posted back to it, which lets
                // renderProgress update controls directly.
                var progress = new Progress<int>(renderProgress);
                installer = await operation(progress);
                // On success the bar is forced to full and the verified message stays up for 220
                // ms before closing.
                fill.Width = track.ClientSize.Width;
                status.Text = T("검증 완료 · 설치 시작", "Verified · starting installation", "验证完成 · 开始安装", "検証完了 · インストールを開始");
                await Task.Delay(220);
            }
            catch (Exception exception)
            {
                failure = exception;
            }
            finally
            {
                // running must be cleared before Close; otherwise the FormClosing handler would
                // cancel this close and the modal loop would never end.
                running = false;
                // Abort marks failure, but the caller reads the returned record rather than the
                // ShowDialog result.
                dialog.DialogResult = failure is null ? DialogResult.OK : DialogResult.Abort;
                dialog.Close();
            }
        };

        // Blocks in a modal loop until the Shown handler closes the window, by which point
        // installer or failure has been set.
        dialog.ShowDialog(owner);
        return new RequiredUpdateDownloadResult(installer, failure);
    }

    /// <summary>
    /// Shared layout for the prompt dialogs. A secondary label adds a Cancel button to the left of
    /// the primary one; without it, only the primary button is added. Returns ShowDialog's result,
    /// which is OK for the primary button.
    /// </summary>
    private static DialogResult ShowChoice(
        IWin32Window? owner,
        string title,
        string heading,
        string details,
        string primaryText,
        string? secondaryText)
    {
        using var dialog = CreateWindow(title, new Size(560, 292));

        var logo = CreateLogo(new Point(28, 28), new Size(46, 46));
        var eyebrow = CreateLabel("RIGROOM  /  UPDATE", new Point(94, 27), new Size(420, 20), 8.25f, FontStyle.Bold, Accent);
        var heroLabel = CreateLabel(heading, new Point(94, 50), new Size(420, 38), 17, FontStyle.Bold, Ink);
        var body = CreateLabel(details, new Point(94, 96), new Size(420, 82), 9.25f, FontStyle.Regular, Muted);

        var primary = CreateButton(primaryText, true);
        Button? secondary = null;
        if (secondaryText is null)
        {
            primary.SetBounds(376, 224, 156, 42);
        }
        else
        {
            secondary = CreateButton(secondaryText, false);
            secondary.SetBounds(202, 224, 156, 42);
            secondary.DialogResult = DialogResult.Cancel;
            // Escape triggers the secondary button, which returns Cancel.
            dialog.CancelButton = secondary;
        }

        primary.SetBounds(secondary is null ? 376 : 376, 224, 156, 42);
        primary.DialogResult = DialogResult.OK;
        // Enter triggers the primary button, which returns OK.
        dialog.AcceptButton = primary;
        dialog.Controls.AddRange(secondary is null ? new Control[] { logo, eyebrow, heroLabel, body, primary } : new Control[] { logo, eyebrow, heroLabel, body, secondary, primary });
        return dialog.ShowDialog(owner);
    }

    /// <summary>
    /// Returns a borderless window, hidden from the taskbar and centred on its owner, which the
    /// caller must dispose. With no title bar, the Paint handler draws a 1-pixel frame and a
    /// 3-pixel accent stripe across the top.
    /// </summary>
    private static Form CreateWindow(string title, Size size)
    {
        var dialog = new Form
        {
            Text = title,
            ClientSize = size,
            BackColor = Background,
            ForeColor = Ink,
            Font = new Font("Segoe UI", 9.5f),
            FormBorderStyle = FormBorderStyle.None,
            StartPosition = FormStartPosition.CenterParent,
            ShowInTaskbar = false,
            MaximizeBox = false,
            MinimizeBox = false,
            KeyPreview = true
        };

        // The icon is optional; when the resource is missing, the default form icon stays.
        var icon = LoadIcon();
        if (icon is not null)
        {
            dialog.Icon = icon;
        }

        dialog.Paint += (_, eventArgs) =>
        {
            using var borderPen = new Pen(Border, 1);
            using var accentPen = new Pen(Accent, 3);
            // Subtracting one from width and height keeps the right and bottom frame lines inside
            // the client area.
            eventArgs.Graphics.DrawRectangle(borderPen, 0, 0, dialog.ClientSize.Width - 1, dialog.ClientSize.Height - 1);
            eventArgs.Graphics.DrawLine(accentPen, 0, 0, dialog.ClientSize.Width, 0);
        };
        return dialog;
    }

    /// <summary>
    /// AutoEllipsis ends overflowing text with an ellipsis, because every label has a fixed size.
    /// </summary>
    private static Label CreateLabel(string text, Point location, Size size, float fontSize, FontStyle style, Color color)
    {
        return new Label
        {
            Text = text,
            Location = location,
            Size = size,
            ForeColor = color,
            BackColor = Color.Transparent,
            Font = new Font("Segoe UI", fontSize, style),
            AutoEllipsis = true
        };
    }

    /// <summary>
    /// The image is null when no icon resource loads, which leaves the box empty.
    /// </summary>
    private static PictureBox CreateLogo(Point location, Size size)
    {
        return new PictureBox
        {
            Location = location,
            Size = size,
            SizeMode = PictureBoxSizeMode.Zoom,
            Image = LoadLogo(),
            BackColor = Color.Transparent
        };
    }

    /// <summary>
    /// accent selects the filled primary style; otherwise the button gets the dark surface fill
    /// with a border-coloured outline.
    /// </summary>
    private static Button CreateButton(string text, bool accent)
    {
        var button = new Button
        {
            Text = text,
            FlatStyle = FlatStyle.Flat,
            BackColor = accent ? Accent : Surface,
            ForeColor = Ink,
            Font = new Font("Segoe UI", 9.25f, FontStyle.Bold),
            Cursor = Cursors.Hand
        };
        button.FlatAppearance.BorderColor = accent ? Accent : Border;
        button.FlatAppearance.BorderSize = 1;
        button.FlatAppearance.MouseOverBackColor = accent ? Color.FromArgb(255, 55, 94) : Color.FromArgb(28, 31, 39);
        return button;
    }

    /// <summary>
    /// Inserts a dot before the last two invariant-culture digits, so 12345 becomes 123.45; values
    /// of two characters or fewer, such as 7, are returned unchanged.
    /// </summary>
    private static string FormatBuild(long build)
    {
        var value = build.ToString(CultureInfo.InvariantCulture);
        return value.Length <= 2 ? value : $"{value[..^2]}.{value[^2..]}";
    }

    /// <summary>
    /// Reads the embedded resource RigRoom.ico from the executing assembly; a missing stream or any
    /// exception gives null instead of throwing.
    /// </summary>
    private static Icon? LoadIcon()
    {
        try
        {
            using var stream = System.Reflection.Assembly.GetExecutingAssembly()
                .GetManifestResourceStream("RigRoom.ico");
            return stream is null ? null : new Icon(stream);
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Converts a newly loaded icon to a bitmap and disposes the icon, returning null when no icon
    /// loads or conversion throws.
    /// </summary>
    private static Image? LoadLogo()
    {
        try
        {
            using var icon = LoadIcon();
            return icon?.ToBitmap();
        }
        catch
        {
            return null;
        }
    }
}

/// <summary>
/// Installer holds the path the operation returned when it completed; Error holds the exception it
/// threw and is null on success.
/// </summary>
internal sealed record RequiredUpdateDownloadResult(string? Installer, Exception? Error);
