extern alias setup;

using System.Diagnostics;
using System.Text.Json;
using Microsoft.Win32;
using setup::RigRoom.Setup;
using Session = setup::Lordario.Updates.UpdateSession;

namespace RigRoom.Desktop.Tests;

/// <summary>The setup program: its payload, the location check, the button for what is installed, the install from the window and the silent update.</summary>
public sealed class SetupTests : IDisposable
{
    private readonly string _root = Path.Combine(Path.GetTempPath(), "rigroom-setup-" + Guid.NewGuid().ToString("N"));
    // UpdateSession keeps result files under LocalAppData/LORDARIO/<product>/Updates: a product of this test's own.
    private readonly string _product = "RigRoomSetupTest" + Guid.NewGuid().ToString("N").Substring(0, 8);

    public SetupTests() => Directory.CreateDirectory(_root);

    public void Dispose()
    {
        foreach (var folder in new[] { _root, Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "LORDARIO", _product) })
            try { if (Directory.Exists(folder)) Directory.Delete(folder, true); }
            catch (IOException) { }
    }

    [Fact]
    public void ExtractTest_WritesTheDesktopOutputFolder()
    {
        var target = Path.Combine(_root, "extracted");
        Assert.Equal(0, RunSetup("--extract-test", target));
        // Exactly the desktop's output folder, which holds no library that Costura embeds in RigRoom.exe.
        var desktop = AppDomain.CurrentDomain.BaseDirectory.Replace(Path.Combine("tests", "RigRoom.Desktop.Tests"), Path.Combine("src", "RigRoom.Desktop"));
        Assert.Equal(Directory.GetFiles(desktop).Select(Path.GetFileName).OrderBy(name => name), Directory.GetFiles(target).Select(Path.GetFileName).OrderBy(name => name));
        foreach (var file in Directory.GetFiles(desktop)) Assert.Equal(File.ReadAllBytes(file), File.ReadAllBytes(Path.Combine(target, Path.GetFileName(file))));
        Assert.False(File.Exists(Path.Combine(target, "System.Text.Json.dll")));
        // This build's RigRoom, the one the tests reference.
        Assert.Equal(File.ReadAllBytes(typeof(ApplicationUpdater).Assembly.Location), File.ReadAllBytes(Path.Combine(target, "RigRoom.exe")));
        var agent = Path.Combine(target, OperatingSystem.IsWindows() ? "RigRoom.Agent.exe" : "RigRoom.Agent");
        Assert.True(File.Exists(agent));
        if (!OperatingSystem.IsWindows())
        {
            Assert.True(File.Exists(Path.Combine(target, "kernel32.dll")));
            Assert.NotEqual(UnixFileMode.None, File.GetUnixFileMode(agent) & UnixFileMode.UserExecute);
        }
    }

    [Fact]
    public void FolderPickerTest_SaysTheVerdictThroughTheExitCode()
    {
        Assert.Equal(0, RunSetup("--folder-picker-test", Path.Combine(_root, "Programs", "RigRoom")));
        Assert.Equal(1, RunSetup("--folder-picker-test", Path.Combine("Programs", "RigRoom")));
    }

    [Fact]
    public void IsValidLocation_TakesANewEmptyOrRigRoomFolderOnly()
    {
        var used = Directory.CreateDirectory(Path.Combine(_root, "Documents")).FullName;
        File.WriteAllText(Path.Combine(used, "letter.txt"), "mine");
        var installed = Directory.CreateDirectory(Path.Combine(_root, "Installed")).FullName;
        File.WriteAllText(Path.Combine(installed, "RigRoom.exe"), "");

        Assert.True(WindowsFolderPicker.IsValidLocation(Path.Combine(_root, "New", "RigRoom")));
        Assert.True(WindowsFolderPicker.IsValidLocation(Directory.CreateDirectory(Path.Combine(_root, "Empty")).FullName));
        Assert.True(WindowsFolderPicker.IsValidLocation(installed));
        Assert.False(WindowsFolderPicker.IsValidLocation(used));
        Assert.False(WindowsFolderPicker.IsValidLocation(Path.Combine(used, "letter.txt")));
        Assert.False(WindowsFolderPicker.IsValidLocation(Path.GetPathRoot(_root)));
        Assert.False(WindowsFolderPicker.IsValidLocation(" "));
    }

    [Theory]
    [InlineData(false, false, 0L, "Start installation")]
    [InlineData(true, false, 0L, "Repair RigRoom")]
    [InlineData(true, true, 2026121001L, "Start update")]
    [InlineData(true, true, 2026121002L, "Repair RigRoom")]
    [InlineData(false, true, 2026121003L, "Reinstall")]
    [InlineData(true, true, 0L, "Reinstall")]
    public void ChooseAction_NamesTheButtonByWhatIsInstalled(bool recorded, bool present, long installedBuild, string action) =>
        Assert.Equal(action, SetupWindow.ChooseAction(recorded, present, installedBuild, 2026121002L));

    [Fact]
    public void Window_InstallsRecordsStartsRigRoomAndCloses()
    {
        var executable = Path.Combine(_root, "Programs", "RigRoom", "RigRoom.exe");
        Dialogs.Capture(() => { }); // Dialogs gives this process a display (its own Xvfb) when it has none.
        var window = new Thread(() =>
        {
            using var setup = new SetupWindow("en");
            setup.Controls.OfType<System.Windows.Forms.TextBox>().Single().Text = Path.GetDirectoryName(executable);
            setup.Shown += (_, _) =>
            {
                // Mono posts every WinForms continuation to the process's first UI thread, in a test host often another test's ended one.
                SynchronizationContext.SetSynchronizationContext(new PostTo(setup));
                setup.AcceptButton.PerformClick();
            };
            System.Windows.Forms.Application.Run(setup);
        }) { IsBackground = true };
        window.SetApartmentState(ApartmentState.STA);
        window.Start();
        try
        {
            var closed = window.Join(60_000);
            Assert.True(EndRigRoom(executable));
            Assert.True(closed, "The setup window stayed open after installing.");
            Assert.Equal(File.ReadAllBytes(typeof(ApplicationUpdater).Assembly.Location), File.ReadAllBytes(executable));
            Assert.Equal(executable, Registry.CurrentUser.OpenSubKey(@"Software\RigRoom")?.GetValue("ExecutablePath"));
            Assert.Equal($"\"{executable}\"", Registry.CurrentUser.OpenSubKey(StartupRegistration.RunKeyPath)?.GetValue("RigRoom"));
        }
        finally
        {
            Registry.CurrentUser.DeleteSubKeyTree(@"Software\RigRoom", false);
            StartupRegistration.DisableForCurrentUser();
        }
    }

    [Fact]
    public void LanguagePrompt_OpensTheWindowInTheChosenLanguage_AndCancelEndsSetup()
    {
        Assert.Equal("de", Prompt("Deutsch", "OK"));
        using var window = new SetupWindow("de");
        Assert.Equal("Nach Windows-Anmeldung starten", window.Controls.OfType<System.Windows.Forms.CheckBox>().First().Text);
        Assert.Contains(((System.Windows.Forms.Button)window.AcceptButton).Text, new[] { "Installation starten", "Update starten", "RigRoom reparieren", "Neu installieren" });
        Assert.Null(Prompt("Deutsch", "Cancel"));
    }

    [Fact]
    public void ParseRequest_TakesOnlyThisSetupsBuildAndAResultFileInTheUpdatesFolder()
    {
        var updates = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "LORDARIO", _product, "Updates");
        var result = Path.Combine(updates, "update-result-7-a.json");
        var request = Session.ParseRequest(_product, ["--silent-update", "ko", "7", "42", result], 7, false);
        Assert.Equal(("ko", 7L, 42, result), (request.Language, request.ExpectedBuild, request.ParentId, request.ResultPath));
        var own = Session.ParseRequest(_product, ["--silent-update", "en"], 7, false);
        Assert.Equal((0, updates), (own.ParentId, Path.GetDirectoryName(own.ResultPath)));

        Assert.Throws<InvalidDataException>(() => Session.ParseRequest(_product, ["--silent-update", "ko", "8", "42", result], 7, false));
        Assert.Throws<InvalidDataException>(() => Session.ParseRequest(_product, ["--silent-update", "ko", "7", "0", result], 7, false));
        Assert.Throws<InvalidDataException>(() => Session.ParseRequest(_product, ["--silent-update", "ko", "7", "42", Path.Combine(_root, "update-result-7-a.json")], 7, false));
        Assert.Throws<InvalidDataException>(() => Session.ParseRequest(_product, ["--silent-update", "ko", "7", "42"], 7, false));
    }

    [Fact]
    public async Task ApplyAsync_StagesStopsReplacesAndWaitsForTheNewVersion()
    {
        var (app, result) = Installed();
        var steps = new List<string>();
        await Session.ApplyAsync(_product, app, "app", ["app", "lib.dll", "new.dll"], 7, 0, result,
            staging => Stage(steps, app, staging, "printf %s $$ > \"$2.running\"\nexec sleep 3"),
            () => Stop(steps, app),
            () => steps.Add("registered"));

        Assert.Equal(["staged", "stopped before replacing", "registered"], steps);
        Assert.Equal("new lib", File.ReadAllText(Path.Combine(app, "lib.dll")));
        Assert.True(File.Exists(Path.Combine(app, "new.dll")));
        Assert.Equal("kept", File.ReadAllText(Path.Combine(app, "notes.txt")));
        Assert.Equal((true, 7L, 7L), Receipt(result));
        Assert.Empty(Directory.GetDirectories(app));
    }

    [Fact]
    public async Task ApplyAsync_RollsBackWhenTheNewVersionDoesNotConfirm()
    {
        var (app, result) = Installed();
        var oldApp = File.ReadAllText(Path.Combine(app, "app"));
        var steps = new List<string>();
        var error = await Assert.ThrowsAsync<IOException>(() => Session.ApplyAsync(_product, app, "app", ["app", "lib.dll", "new.dll"], 7, 0, result,
            staging => Stage(steps, app, staging, "exit 3"),
            () => Stop(steps, app),
            () => steps.Add("registered")));

        Assert.Contains("exited before startup was confirmed", error.Message);
        Assert.Equal(["staged", "stopped before replacing", "stopped before rolling back"], steps);
        Assert.Equal(oldApp, File.ReadAllText(Path.Combine(app, "app")));
        Assert.Equal("old lib", File.ReadAllText(Path.Combine(app, "lib.dll")));
        Assert.False(File.Exists(Path.Combine(app, "new.dll")));
        Assert.Equal((false, 7L, 0L), Receipt(result));
        Assert.Empty(Directory.GetDirectories(app));
    }

    [Fact]
    public void SilentUpdate_ReplacesTheInstalledRigRoomAndReportsSuccess()
    {
        // An older RigRoom where the setup's own home (RunSetup) keeps it; it answers --stop-starter.
        var executable = Path.Combine(Directory.CreateDirectory(Path.Combine(_root, "data", "Programs", "RigRoom")).FullName, "RigRoom.exe");
        WriteScript(executable, "exit 0");
        Dialogs.Capture(() => { }); // A display for the new RigRoom.
        Assert.Equal(0, RunSetup("--silent-update", "en"));
        Assert.True(EndRigRoom(executable));
        Assert.True(Receipt(Assert.Single(Directory.GetFiles(Path.Combine(_root, "data", "LORDARIO", "RigRoom", "Updates"), "update-result-*.json"))).Success);
        Assert.Equal(File.ReadAllBytes(typeof(ApplicationUpdater).Assembly.Location), File.ReadAllBytes(executable));
        Assert.True(File.Exists(executable + ".config"));
    }

    private (string App, string Result) Installed()
    {
        var app = Directory.CreateDirectory(Path.Combine(_root, "app")).FullName;
        WriteScript(Path.Combine(app, "app"), "exit 0");
        File.WriteAllText(Path.Combine(app, "lib.dll"), "old lib");
        File.WriteAllText(Path.Combine(app, "notes.txt"), "kept");
        return (app, Session.CreateResultPath(_product, 7));
    }

    private static Task Stage(List<string> steps, string app, string staging, string newApp)
    {
        Assert.Equal(app, Path.GetDirectoryName(staging));
        WriteScript(Path.Combine(staging, "app"), newApp);
        File.WriteAllText(Path.Combine(staging, "lib.dll"), "new lib");
        File.WriteAllText(Path.Combine(staging, "new.dll"), "new");
        steps.Add("staged");
        return Task.CompletedTask;
    }

    private static Task Stop(List<string> steps, string app)
    {
        steps.Add(File.ReadAllText(Path.Combine(app, "lib.dll")) == "old lib" ? "stopped before replacing" : "stopped before rolling back");
        return Task.CompletedTask;
    }

    private static void WriteScript(string path, string body)
    {
        File.WriteAllText(path, "#!/bin/sh\n" + body + "\n");
        File.SetUnixFileMode(path, (UnixFileMode)0x1ED);
    }

    private static (bool Success, long Expected, long Actual) Receipt(string path)
    {
        using var receipt = JsonDocument.Parse(File.ReadAllText(path));
        var root = receipt.RootElement;
        return (root.GetProperty("Success").GetBoolean(), root.GetProperty("ExpectedBuild").GetInt64(), root.GetProperty("ActualBuild").GetInt64());
    }

    private int RunSetup(params string[] args)
    {
        // Mono starts a .NET Framework program given by its path as well; its HKCU (Mono's registry) and LocalAppData in _root.
        var start = new ProcessStartInfo(typeof(SetupWindow).Assembly.Location, string.Join(" ", args.Select(arg => "\"" + arg + "\""))) { UseShellExecute = false };
        start.EnvironmentVariables["HOME"] = _root;
        start.EnvironmentVariables["XDG_DATA_HOME"] = Path.Combine(_root, "data");
        using var process = Process.Start(start)!;
        Assert.True(process.WaitForExit(60_000));
        return process.ExitCode;
    }

    /// <summary>Shows the language prompt as Main does, picks that language and presses that button; what the prompt returns.</summary>
    private static string? Prompt(string language, string button)
    {
        Dialogs.Capture(() => { }); // a display
        var answer = "unanswered";
        var thread = new Thread(() =>
        {
            using var timer = new System.Windows.Forms.Timer { Interval = 50 };
            timer.Tick += (_, _) =>
            {
                if (System.Windows.Forms.Application.OpenForms.Cast<System.Windows.Forms.Form>().LastOrDefault(form => form.Text == "RigRoom Setup") is not { } prompt) return;
                timer.Stop();
                var choice = prompt.Controls.OfType<System.Windows.Forms.ComboBox>().Single();
                choice.SelectedIndex = choice.Items.IndexOf(language);
                prompt.Controls.OfType<System.Windows.Forms.Button>().Single(candidate => candidate.Text == button).PerformClick();
            };
            timer.Start();
            answer = LanguagePrompt.SelectLanguage();
        });
        thread.SetApartmentState(ApartmentState.STA);
        thread.Start();
        Assert.True(thread.Join(30_000), "The language prompt stayed open.");
        return answer;
    }

    private sealed class PostTo(System.Windows.Forms.Control control) : SynchronizationContext
    {
        public override void Post(SendOrPostCallback callback, object? state) => control.BeginInvoke(callback, state);
    }

    /// <summary>Ends the RigRoom started from that path; false when none runs from there within 10 s.</summary>
    private static bool EndRigRoom(string executable)
    {
        for (var tries = 0; tries < 100; tries++, Thread.Sleep(100))
            foreach (var process in Process.GetProcesses())
                using (process)
                    try
                    {
                        if (Session.ExecutablePath(process) != executable) continue;
                        process.Kill();
                        return true;
                    }
                    catch (Exception) { }
        return false;
    }
}
