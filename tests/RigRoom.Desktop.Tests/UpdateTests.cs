using System.Diagnostics;
using System.Reflection;
using System.Runtime.ExceptionServices;
using System.Security.Cryptography;
using System.Text.Json;

namespace RigRoom.Desktop.Tests;

/// <summary>ApplicationUpdater's manifest and build rules, its refusals, and how it reports an update's result.</summary>
public sealed class UpdateTests
{
    private const string Release = """{"windows":{"version":"0.1.1","build":"2026121101","fileName":"RigRoom-Setup-v0.1.1.exe","size":2000000,"sha256":"ABCDEFabcdef0123456789abcdef0123456789abcdef0123456789abcdef0123","url":"https://release-feed.example/download/windows"}}""";

    [Fact]
    public void OnlineSelfTest_ReadsTheManifestAndBuildsAndPromotesOnlyAVerifiedDownload() =>
        Assert.True(ApplicationUpdater.OnlineSelfTest());

    [Theory]
    [InlineData("{\"windows\":", "{\"linux\":", "release is missing")]
    [InlineData("\"version\":\"0.1.1\",", "", "field 'version' is missing")]
    [InlineData("v0.1.1.exe", "v0.1.1.zip", "installer name is invalid")]
    [InlineData("\"ABCDEF", "\"ABCDEG", "checksum is invalid")]
    [InlineData("0123\",\"url", "012\",\"url", "checksum is invalid")]
    [InlineData("\"2026121101\"", "\"next\"", "build number is invalid")]
    [InlineData("\"2026121101\"", "0", "build number is invalid")]
    [InlineData("2000000", "999999", "size is outside")]
    [InlineData("2000000", "350000001", "size is outside")]
    [InlineData("https://release-feed", "http://release-feed", "address is not permitted")]
    [InlineData("release-feed.example/", "release-feed.example.evil/", "address is not permitted")]
    [InlineData("/download/windows", "/download/other", "address is not permitted")]
    public void ParseOnlineRelease_RefusesABadManifest(string part, string replacement, string error)
    {
        using var document = JsonDocument.Parse(Release.Replace(part, replacement));
        var refused = Assert.Throws<InvalidOperationException>(() => Invoke("ParseOnlineRelease", document.RootElement));
        Assert.Contains(error, refused.Message);
    }

    [Theory]
    [InlineData("0.1.0", 0L)]
    [InlineData("0.1.0+", 0L)]
    [InlineData("0.1.0+local", 0L)]
    [InlineData(null, 0L)]
    public void ParseBuild_ReadsTheNumberAfterThePlus(string? version, long build) =>
        Assert.Equal(build, Invoke("ParseBuild", [version]));

    [Fact]
    public async Task UpdateCheck_DownloadsAndVerifiesTheFeedsNewerSetup_AndRefusesATamperedOne()
    {
        var directory = TestFiles.NewDirectory();
        var setup = Path.Combine(directory, "RigRoom-Setup-v0.1.0.exe");
        File.Copy(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "RigRoom.Setup.exe"), setup);
        var http = typeof(ApplicationUpdater).GetField("Http", BindingFlags.NonPublic | BindingFlags.Static)!;
        var original = http.GetValue(null);
        using var feed = new StandIns(StandIns.FreePort(), "--setup", setup);
        http.SetValue(null, feed.Client);
        try
        {
            using var manifest = JsonDocument.Parse(await feed.Client.GetStringAsync(ApplicationUpdater.ManifestUrl));
            var release = Invoke("ParseOnlineRelease", manifest.RootElement)!;
            var verified = await (Task<string>)Invoke("DownloadAndVerifyAsync", release, null)!;
            Assert.Equal(File.ReadAllBytes(setup), File.ReadAllBytes(verified));
            File.Delete(verified);

            // The same size with other bytes: refused by its SHA-256.
            using (var tampered = File.OpenWrite(setup)) tampered.WriteByte((byte)'N');
            await Assert.ThrowsAsync<CryptographicException>(() => (Task<string>)Invoke("DownloadAndVerifyAsync", release, null)!);
        }
        finally
        {
            http.SetValue(null, original);
            Directory.Delete(directory, true);
        }
    }

    [Fact]
    public void FileVersionIsTheVersionsMajorMinorThenTheBuild()
    {
        // StartSetupInstaller compares whole file versions; the starter only their first two numbers, with its own.
        var rigRoom = FileVersionInfo.GetVersionInfo(typeof(ApplicationUpdater).Assembly.Location);
        var build = (long)Invoke("ParseBuild", rigRoom.ProductVersion)!;
        Assert.Equal($"{typeof(StarterAgent).Assembly.GetName().Version!.ToString(2)}.{build / 10000 % 10000}.{build % 10000}", rigRoom.FileVersion);
    }

    [Fact]
    public void StartApply_RefusesAnotherProgramOrAnOlderRigRoom()
    {
        var rigRoom = typeof(ApplicationUpdater).Assembly.Location;
        var build = (long)Invoke("ParseBuild", FileVersionInfo.GetVersionInfo(rigRoom).ProductVersion)!;
        Assert.True(build > 0);
        ApplicationUpdater.EnsureNewerRigRoom(rigRoom, build - 1);
        Assert.Throws<InvalidOperationException>(() => ApplicationUpdater.EnsureNewerRigRoom(rigRoom, build));
        Assert.Throws<InvalidOperationException>(() => ApplicationUpdater.EnsureNewerRigRoom(typeof(FactAttribute).Assembly.Location, 0));
    }

    [Fact]
    public void ApplyUpdate_TakesOnlyItsArgumentsAndTheInstalledPathAsTarget()
    {
        var stable = ApplicationUpdater.StableExecutablePath;
        Assert.False(ApplicationUpdater.TryApplyFromCommandLine(["--apply-update", stable]));
        Assert.False(ApplicationUpdater.TryApplyFromCommandLine(["--apply-update", stable, "1", "--startup"]));
        Assert.False(ApplicationUpdater.TryApplyFromCommandLine(["--update", stable, "1"]));
        Assert.True((bool)Invoke("IsSafeTarget", stable)!);
        Assert.True((bool)Invoke("IsSafeTarget", Path.Combine(Path.GetDirectoryName(stable)!, "..", Path.GetFileName(Path.GetDirectoryName(stable)!), "RigRoom.exe"))!);
        Assert.False((bool)Invoke("IsSafeTarget", Path.Combine(Path.GetTempPath(), "RigRoom", "RigRoom.exe"))!);
        Assert.False((bool)Invoke("IsSafeTarget", stable + ".exe")!);
    }

    [Fact]
    public void UpdateResult_ReportsAFailedOrMismatchedUpdateFromTheUpdatesFolder()
    {
        var updates = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "LORDARIO", "RigRoom", "Updates");
        var failed = WriteResult(updates, new { Success = false, ExpectedBuild = 2026121101L, ActualBuild = 0L, Error = "The disk is full." });
        var mismatched = WriteResult(updates, new { Success = true, ExpectedBuild = 1L, ActualBuild = 1L, Error = (string?)null });
        var elsewhere = WriteResult(Path.GetTempPath(), new { Success = false, ExpectedBuild = 1L, ActualBuild = 0L, Error = "not ours" });
        try
        {
            Assert.EndsWith("The disk is full.", Assert.Single(Dialogs.Capture(() => ApplicationUpdater.ReportCompletedOnlineUpdate(["--update-result", failed]))));
            Assert.EndsWith($"Expected build 1, but build {ApplicationUpdater.CurrentBuild} started.", Assert.Single(Dialogs.Capture(() => ApplicationUpdater.ReportCompletedOnlineUpdate(["--update-result", mismatched]))));
            Assert.Empty(Dialogs.Capture(() => ApplicationUpdater.ReportCompletedOnlineUpdate(["--update-result", elsewhere])));
            Assert.Empty(Dialogs.Capture(() => ApplicationUpdater.ReportCompletedOnlineUpdate(["--update-result", Path.Combine(updates, "update-result-missing.json")])));
        }
        finally
        {
            foreach (var path in new[] { failed, mismatched, elsewhere }) File.Delete(path);
        }
    }

    private static string WriteResult(string directory, object result)
    {
        Directory.CreateDirectory(directory);
        var path = Path.Combine(directory, $"update-result-test-{Guid.NewGuid():N}.json");
        File.WriteAllText(path, JsonSerializer.Serialize(result));
        return path;
    }

    internal static object? Invoke(string method, params object?[] arguments)
    {
        try
        {
            return typeof(ApplicationUpdater).GetMethod(method, BindingFlags.NonPublic | BindingFlags.Static)!.Invoke(null, arguments);
        }
        catch (TargetInvocationException error)
        {
            ExceptionDispatchInfo.Capture(error.InnerException!).Throw();
            throw;
        }
    }
}

/// <summary>Closes the message boxes an action shows and returns their texts; without a display it starts its own Xvfb.</summary>
internal static class Dialogs
{
    static Dialogs()
    {
        if (!string.IsNullOrEmpty(Environment.GetEnvironmentVariable("DISPLAY"))) return;
        // -terminate: the server ends when this test process, its only client, disconnects.
        var xvfb = Process.Start(new ProcessStartInfo("Xvfb", "-displayfd 1 -terminate -nolisten tcp -screen 0 1024x768x24") { UseShellExecute = false, RedirectStandardOutput = true })!;
        Environment.SetEnvironmentVariable("DISPLAY", ":" + xvfb.StandardOutput.ReadLine());
    }

    public static List<string> Capture(Action action)
    {
        var texts = new List<string>();
        ExceptionDispatchInfo? failure = null;
        var thread = new Thread(() =>
        {
            using var timer = new System.Windows.Forms.Timer { Interval = 50 };
            timer.Tick += (_, _) =>
            {
                foreach (var form in System.Windows.Forms.Application.OpenForms.Cast<System.Windows.Forms.Form>().ToArray())
                {
                    texts.Add(form.GetType().GetField("msgbox_text", BindingFlags.NonPublic | BindingFlags.Instance)?.GetValue(form) as string ?? form.Text);
                    form.Close();
                }
            };
            timer.Start();
            try { action(); }
            catch (Exception error) { failure = ExceptionDispatchInfo.Capture(error); }
        });
        thread.SetApartmentState(ApartmentState.STA);
        thread.Start();
        thread.Join();
        failure?.Throw();
        return texts;
    }
}
