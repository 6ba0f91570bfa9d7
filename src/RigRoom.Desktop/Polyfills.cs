// What .NET Framework 4.8 lacks and the Polyfill package does not give, for the code written against newer .NET.
using System.Diagnostics;

namespace RigRoom.Desktop
{
    /// <summary>As the Windows Forms generator writes it for a program: visual styles and compatible text rendering.</summary>
    internal static class ApplicationConfiguration
    {
        public static void Initialize()
        {
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
        }
    }
}

namespace RigRoom
{
    /// <summary>
    /// net48 has no Environment.ProcessPath; under Mono the process is the runtime, so it is the entry assembly's path (RigRoom.exe).
    /// In namespace RigRoom so that it comes before the Polyfill package's (the main module) for the RigRoom.* code.
    /// </summary>
    internal static class RigRoomEnvironmentPolyfill
    {
        extension(Environment)
        {
            public static string? ProcessPath => System.Reflection.Assembly.GetEntryAssembly()?.Location;
        }
    }
}

namespace System
{
    internal static class RigRoomStringPolyfill
    {
        public static string Replace(this string value, string oldValue, string? newValue, StringComparison comparison)
        {
            if (oldValue is null) throw new ArgumentNullException(nameof(oldValue));
            if (oldValue.Length == 0) throw new ArgumentException("The string to replace cannot be empty.", nameof(oldValue));
            var builder = new System.Text.StringBuilder(value.Length);
            var start = 0;
            int index;
            while ((index = value.IndexOf(oldValue, start, comparison)) >= 0)
            {
                builder.Append(value, start, index - start).Append(newValue);
                start = index + oldValue.Length;
            }
            return start == 0 ? value : builder.Append(value, start, value.Length - start).ToString();
        }
    }
}

namespace System.Net.WebSockets
{
    internal static class RigRoomWebSocketPolyfill
    {
        public static Task<WebSocketReceiveResult> ReceiveAsync(this WebSocket socket, byte[] buffer, CancellationToken cancellationToken) =>
            socket.ReceiveAsync(new ArraySegment<byte>(buffer), cancellationToken);

        public static Task SendAsync(this WebSocket socket, byte[] buffer, WebSocketMessageType messageType, bool endOfMessage, CancellationToken cancellationToken) =>
            socket.SendAsync(new ArraySegment<byte>(buffer), messageType, endOfMessage, cancellationToken);
    }
}

namespace System.Threading
{
    /// <summary>A timer whose ticks are awaited one at a time; a tick missed while nobody waited completes the next wait at once.</summary>
    internal sealed class PeriodicTimer : IDisposable
    {
        private readonly long _periodTicks;
        private readonly Stopwatch _clock = Stopwatch.StartNew();
        private readonly CancellationTokenSource _disposed = new();
        private long _nextTick;

        public PeriodicTimer(TimeSpan period)
        {
            if (period <= TimeSpan.Zero) throw new ArgumentOutOfRangeException(nameof(period));
            _periodTicks = period.Ticks;
            _nextTick = _periodTicks;
        }

        public async ValueTask<bool> WaitForNextTickAsync(CancellationToken cancellationToken = default)
        {
            if (_disposed.IsCancellationRequested) return false;
            var now = _clock.Elapsed.Ticks;
            var delay = _nextTick - now;
            _nextTick = delay > 0 ? _nextTick + _periodTicks : now + _periodTicks;
            if (delay <= 0)
            {
                cancellationToken.ThrowIfCancellationRequested();
                return true;
            }

            using var linked = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken, _disposed.Token);
            try
            {
                await Task.Delay(TimeSpan.FromTicks(delay), linked.Token).ConfigureAwait(false);
            }
            catch (OperationCanceledException) when (!cancellationToken.IsCancellationRequested)
            {
                return false;
            }
            return true;
        }

        public void Dispose() => _disposed.Cancel();
    }
}
