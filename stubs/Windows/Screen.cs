// Stand-in for System.Windows.Forms.Screen (no Windows Forms on .NET 10 here): only the members the RigRoom agent calls.
// With DISPLAY set it reports one screen for that X display, its size read through libX11; otherwise no screens.
using System.Drawing;
using System.Runtime.InteropServices;

namespace System.Windows.Forms;

public sealed class Screen
{
    private Screen(string deviceName, Rectangle bounds, bool primary)
    {
        DeviceName = deviceName;
        Bounds = bounds;
        Primary = primary;
    }

    public string DeviceName { get; }
    public Rectangle Bounds { get; }
    public bool Primary { get; }

    public static Screen[] AllScreens => ReadScreens();

    private static Screen[] ReadScreens()
    {
        var name = Environment.GetEnvironmentVariable("DISPLAY");
        if (string.IsNullOrEmpty(name)) return [];
        try
        {
            var display = XOpenDisplay(name);
            if (display == IntPtr.Zero) return [];
            try
            {
                var screen = XDefaultScreen(display);
                return [new Screen(name, new Rectangle(0, 0, XDisplayWidth(display, screen), XDisplayHeight(display, screen)), true)];
            }
            finally
            {
                XCloseDisplay(display);
            }
        }
        catch (Exception exception) when (exception is DllNotFoundException or EntryPointNotFoundException)
        {
            return [];
        }
    }

    [DllImport("libX11.so.6", CharSet = CharSet.Ansi)]
    private static extern IntPtr XOpenDisplay(string name);

    [DllImport("libX11.so.6")]
    private static extern int XDefaultScreen(IntPtr display);

    [DllImport("libX11.so.6")]
    private static extern int XDisplayWidth(IntPtr display, int screen);

    [DllImport("libX11.so.6")]
    private static extern int XDisplayHeight(IntPtr display, int screen);

    [DllImport("libX11.so.6")]
    private static extern int XCloseDisplay(IntPtr display);
}
