using System.Diagnostics;
using System.Text.Json;
using Lordario.Updates;

// DesktopLocalization and the process environment are shared by the whole test assembly.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace RigRoom.Desktop.Tests;

public sealed class DesktopRulesTests
{
    [Theory]
    [InlineData("0.1.0", "0.1.9", true)]
    [InlineData(null, "0.1.0", true)]
    [InlineData("0.1.0", " ", true)]
    [InlineData("0.1.0", "0.2.0", false)]
    [InlineData("1.1.0", "0.1.0", false)]
    [InlineData("zero.one", "0.1.0", false)]
    public void ReleasesInteractOnlyWithEqualFirstTwoNumbers(string? first, string? second, bool expected) =>
        Assert.Equal(expected, ReleaseCompatibility.CanInteract(first, second));

    [Fact]
    public void RealtekAdapterGetsWakeAndLinkValuesItSupports()
    {
        var supported = new[] { "*WakeOnMagicPacket", "s5wakeonlan", "WolShutdownLinkSpeed", "*EEE", "*SpeedDuplex" };

        var enabled = WakeOnLanAdapterPolicy.BuildDesiredValues(supported, "Realtek", "Realtek PCIe GbE Family Controller", enabled: true);
        var disabled = WakeOnLanAdapterPolicy.BuildDesiredValues(supported, "Realtek", "Realtek PCIe GbE Family Controller", enabled: false);

        Assert.Equal(
            new[] { "*EEE=0", "*WakeOnMagicPacket=1", "S5WakeOnLan=1", "WolShutdownLinkSpeed=2" },
            enabled.Select(item => $"{item.Key}={item.Value}").OrderBy(item => item, StringComparer.Ordinal));
        Assert.Equal(
            new[] { "*WakeOnMagicPacket=0", "S5WakeOnLan=0" },
            disabled.Select(item => $"{item.Key}={item.Value}").OrderBy(item => item, StringComparer.Ordinal));

        var current = enabled.ToDictionary(item => item.Key, item => (int?)item.Value, StringComparer.OrdinalIgnoreCase);
        current["*SpeedDuplex"] = 0;
        Assert.True(WakeOnLanAdapterPolicy.IsConfigured(current, "Realtek", null));
        current["S5WakeOnLan"] = 0;
        Assert.False(WakeOnLanAdapterPolicy.IsConfigured(current, "Realtek", null));
        current["S5WakeOnLan"] = null;
        Assert.False(WakeOnLanAdapterPolicy.IsConfigured(current, "Realtek", null));
    }

    [Fact]
    public void WakeValuesFollowTheProviderAndNeedAWakeSetting()
    {
        var intel = WakeOnLanAdapterPolicy.BuildDesiredValues(new[] { "EnablePME", "S5WakeOnLan", "*DeviceSleepOnDisconnect" }, "Intel", "Intel(R) Ethernet Connection I219-V", true);
        Assert.Equal(new[] { "*DeviceSleepOnDisconnect=0", "EnablePME=1" }, intel.Select(item => $"{item.Key}={item.Value}").OrderBy(item => item, StringComparer.Ordinal));

        // An unknown provider gets only the standard keyword; Realtek-only names stay untouched.
        var other = WakeOnLanAdapterPolicy.BuildDesiredValues(new[] { "*WakeOnMagicPacket", "S5WakeOnLan" }, "Marvell", "Marvell AQtion", true);
        Assert.Equal(new[] { "*WakeOnMagicPacket=1" }, other.Select(item => $"{item.Key}={item.Value}"));

        // Without any wake keyword nothing is written and the adapter never counts as configured.
        var supported = new[] { "*DeviceSleepOnDisconnect", "*EEE" };
        Assert.Empty(WakeOnLanAdapterPolicy.BuildDesiredValues(supported, "Realtek", null, true));
        Assert.False(WakeOnLanAdapterPolicy.IsConfigured(
            new Dictionary<string, int?> { ["*DeviceSleepOnDisconnect"] = 0, ["*EEE"] = 0 }, "Realtek", null));
    }

    [Fact]
    public void AnInstanceStartedByTheUpdaterConfirmsOrReportsThroughItsResultFile()
    {
        const long build = 2026121001;
        var path = UpdateSession.CreateResultPath("RigRoom", build);
        var args = new[] { "--update-result", path };
        try
        {
            Assert.False(UpdateSession.IsBlockingProcess("RigRoom", args));
            File.WriteAllText(path, JsonSerializer.Serialize(new UpdateSession.Receipt(true, build, build, null)));
            Assert.True(UpdateSession.IsBlockingProcess("RigRoom", args));
            Assert.False(UpdateSession.IsBlockingProcess("RigRoom", new[] { "--update-result", Path.Combine(Path.GetTempPath(), Path.GetFileName(path)) }));

            Assert.False(UpdateSession.ConfirmAppStarted("RigRoom", args, build + 1));
            Assert.False(File.Exists(path + ".running"));
            Assert.True(UpdateSession.ConfirmAppStarted("RigRoom", args, build));
            Assert.Equal(Process.GetCurrentProcess().Id.ToString(), File.ReadAllText(path + ".running"));

            // A second instance refused by the single-instance check reports through the same file.
            UpdateSession.WriteFailure("RigRoom", path, build, new InvalidOperationException("RigRoom is already running."));
            var receipt = JsonSerializer.Deserialize<UpdateSession.Receipt>(File.ReadAllText(path))!;
            Assert.Equal((false, build, 0L, "RigRoom is already running."), (receipt.Success, receipt.ExpectedBuild, receipt.ActualBuild, receipt.Error));
        }
        finally
        {
            File.Delete(path);
            File.Delete(path + ".running");
        }
    }

    [Fact]
    public void LanguageIsResolvedRestoredSavedAndFallsBackToEnglish()
    {
        var original = DesktopLocalization.Current;
        var directory = TestFiles.NewDirectory();
        var preference = Path.Combine(directory, "desktop-language.json");
        try
        {
            Assert.Equal(DesktopLanguage.Portuguese, DesktopLocalization.Resolve("pt-BR"));
            Assert.Equal(DesktopLanguage.Chinese, DesktopLocalization.Resolve("zh_Hans"));
            Assert.Equal(DesktopLanguage.English, DesktopLocalization.Resolve("nl-NL"));
            Assert.Equal(DesktopLanguage.English, DesktopLocalization.Resolve(null));

            File.WriteAllText(preference, "{\"language\":\"ko\"}");
            DesktopLocalization.Initialize(directory);
            Assert.Equal(DesktopLanguage.Korean, DesktopLocalization.Current);

            // A corrupt or unknown saved choice is ignored.
            File.WriteAllText(preference, "{ not json");
            DesktopLocalization.Initialize(directory);
            File.WriteAllText(preference, "{\"language\":\"xx\"}");
            DesktopLocalization.Initialize(directory);
            Assert.Equal(DesktopLanguage.Korean, DesktopLocalization.Current);

            DesktopLocalization.Select(DesktopLanguage.German);
            Assert.Equal("{\"language\":\"de\"}", File.ReadAllText(preference));
            Assert.False(File.Exists(preference + ".tmp"));
            Assert.Equal("Ändern", DesktopLocalization.Text("변경", "Change", "更改", "変更"));
            Assert.Equal("Läuft in 3 min ab", DesktopLocalization.Text("3분 후 만료", "Expires in 3 min", "3 分钟后过期", "あと 3 分で期限切れ"));
            Assert.Equal("Not yet translated", DesktopLocalization.Text("아직", "Not yet translated", "尚未", "まだ"));

            File.WriteAllText(preference, "{\"language\":\"ja\"}");
            DesktopLocalization.Initialize(directory);
            Assert.Equal("変更", DesktopLocalization.Text("변경", "Change", "更改", "変更"));
        }
        finally
        {
            DesktopLocalization.Select(original);
            Directory.Delete(directory, true);
        }
    }
}

internal static class TestFiles
{
    public static string NewDirectory()
    {
        var directory = Path.Combine(Path.GetTempPath(), "rigroom-desktop-tests-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(directory);
        return directory;
    }
}
