namespace RigRoom.Setup;

/// <summary>As the Windows Forms generator writes it for a program: visual styles and compatible text rendering.</summary>
internal static class ApplicationConfiguration
{
    public static void Initialize()
    {
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
    }
}
