internal static class Program
{
    [STAThread]
    static void Main(string[] args)
    {
        // Background modes run beside a running RigRoom, so they are handed over before the single-instance check.
        if (StarterAgent.TryHandle(args) ||
            FirewallAccess.TryHandlePhonePowerCommand(args) ||
            ApplicationUpdater.TryApplyFromCommandLine(args))
        {
            return;
        }

        // Required by the self-updater: the new instance cannot start until
        // the predecessor has released the mutex.
        const string mutexName = @"Local\LORDARIO.RigRoom.SingleInstance.v1";
        using var singleInstance = new Mutex(initiallyOwned: true, mutexName, out bool firstInstance);
        if (!firstInstance)
        {
            if (Lordario.Updates.UpdateSession.IsBlockingProcess(
                "RigRoom",
                Environment.GetCommandLineArgs()))
            {
                Lordario.Updates.UpdateSession.WriteFailure(
                    "RigRoom",
                    GetUpdateResultPath(args),
                    Lordario.Updates.UpdateSession.AssemblyBuild(
                        typeof(Program).Assembly),
                    new InvalidOperationException(DesktopLocalization.Text("RigRoom이 이미 실행 중입니다.", "RigRoom is already running.", "RigRoom 已在运行。", "RigRoom はすでに実行中です。")));
            }
            return;
        }

        ApplicationConfiguration.Initialize();
        Application.Run(new MainWindow(args));
    }

    static string? GetUpdateResultPath(string[] args)
    {
        int index = Array.IndexOf(args, "--update-result");
        return index >= 0 && index + 1 < args.Length
            ? args[index + 1]
            : null;
    }
}
