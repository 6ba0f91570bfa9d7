namespace RigRoom.Setup;

internal static class Program
{
    [STAThread]
    private static async Task Main(string[] args)
    {
        if (args.Length == 2 && string.Equals(args[0], "--extract-test", StringComparison.OrdinalIgnoreCase))
        {
            await SetupWindow.ExtractPayloadForTestAsync(args[1]);
            return;
        }
        if (args.Length == 2 && string.Equals(args[0], "--folder-picker-test", StringComparison.OrdinalIgnoreCase))
        {
            await WindowsFolderPicker.ValidateForTestAsync(args[1]);
            return;
        }
        if (args.Length == 2 && string.Equals(args[0], "--preview-language", StringComparison.OrdinalIgnoreCase))
        {
            ApplicationConfiguration.Initialize();
            Application.Run(new SetupWindow(args[1]));
            return;
        }
        if (args.Length == 2 && string.Equals(args[0], "--update", StringComparison.OrdinalIgnoreCase))
        {
            ApplicationConfiguration.Initialize();
            Application.Run(new SetupWindow(args[1]));
            return;
        }
        if (args.Length != 0 && string.Equals(args[0], "--silent-update", StringComparison.OrdinalIgnoreCase))
        {
            ApplicationConfiguration.Initialize();
            string? resultPath = args.Length == 5 ? args[4] : null;
            long build = Lordario.Updates.UpdateSession.AssemblyBuild(typeof(Program).Assembly);
            try
            {
                var request = Lordario.Updates.UpdateSession.ParseRequest("RigRoom", args, build, false);
                resultPath = request.ResultPath;
                await SetupWindow.ApplySilentUpdateAsync(request.Language, request.ExpectedBuild, request.ParentId, request.ResultPath);
            }
            catch (Exception ex)
            {
                Lordario.Updates.UpdateSession.WriteFailure("RigRoom", resultPath, build, ex);
                Environment.ExitCode = 32;
                MessageBox.Show(ex.Message, "RigRoom update", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
            return;
        }
        ApplicationConfiguration.Initialize();
        var language = LanguagePrompt.SelectLanguage();
        if (language is not null) Application.Run(new SetupWindow(language));
    }
}
