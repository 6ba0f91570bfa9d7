using System.Drawing;
using System.Drawing.Imaging;
using System.Runtime.InteropServices;
using RigRoom.Core;

namespace RigRoom.Agent.Services;

public sealed class ScreenshotService
{
    private readonly object _gate = new();

    public CommandResult Capture(int? display)
    {
        var screens = System.Windows.Forms.Screen.AllScreens;
        if (screens.Length == 0)
            return new CommandResult(false, "캡처할 수 있는 화면이 없습니다.");
        var index = display ?? Array.FindIndex(screens, screen => screen.Primary);
        if (index < 0) index = 0;
        if (index >= screens.Length)
            return new CommandResult(false, $"디스플레이 {index}번을 찾을 수 없습니다. (0-{screens.Length - 1})");
        var bounds = screens[index].Bounds;
        lock (_gate)
        {
            try
            {
                using var bitmap = new Bitmap(bounds.Width, bounds.Height, PixelFormat.Format32bppArgb);
                using (var graphics = Graphics.FromImage(bitmap))
                {
                    graphics.CopyFromScreen(bounds.Left, bounds.Top, 0, 0, bounds.Size, CopyPixelOperation.SourceCopy);
                }
                using var stream = new MemoryStream();
                bitmap.Save(stream, ImageFormat.Png);
                var fileName = $"screenshot-{index + 1}-{DateTimeOffset.Now:yyyyMMdd-HHmmss}.png";
                return new CommandResult(true, "화면을 캡처했습니다.", Convert.ToBase64String(stream.ToArray()), "image/png", fileName);
            }
            catch (Exception exception) when (exception is ArgumentException or ExternalException or DllNotFoundException or TypeInitializationException)
            {
                return new CommandResult(false, "화면을 캡처하지 못했습니다.", Code: exception.GetType().Name);
            }
        }
    }
}
