/*
 * Builds the agent's web host. It reads options from the environment, registers its services as
 * singletons (several also run as background hosted services) and maps the HTTP endpoints. The
 * endpoints fall into three groups. Setup and settings routes answer only callers on the PC
 * itself. A rate-limited pairing route trades a one-time code for a connection bundle. Telemetry,
 * command and program routes need a bearer token and also need phone connections to be switched
 * on. The app is returned built but not started.
 */
using System.Linq;
using System.Net;
using System.Text;
using System.Threading.RateLimiting;
using Microsoft.AspNetCore.RateLimiting;
using RigRoom.Agent.Services;
using RigRoom.Core;

namespace RigRoom.Agent;

public static class AgentApplication
{
    public static WebApplication Build(string[] args)
    {
        var builder = WebApplication.CreateSlimBuilder(args);
        var options = AgentOptions.FromEnvironment();

        // Listens on every IPv4 interface so phones on the local network can reach the agent; the
        // loopback checks inside the handlers are what keep the setup routes local.
        builder.WebHost.UseUrls($"http://0.0.0.0:{options.Port}");
        // In boot-service mode the host runs under the Windows service lifetime with the service
        // name RigRoomBoot.
        if (options.BootServiceMode)
        {
            builder.Services.AddWindowsService(configuration => configuration.ServiceName = "RigRoomBoot");
        }
        builder.Services.AddSingleton(options);
        builder.Services.AddSingleton<AgentFeatureSettings>();
        builder.Services.AddSingleton<AgentIdentityStore>();
        builder.Services.AddSingleton<PairingCodeService>();
        builder.Services.AddSingleton<LocalAddressService>();
        builder.Services.AddSingleton<RouterWakeDiscovery>();
        // The singleton is registered first and the hosted service is resolved from it. That way
        // the background instance is the same object the endpoints inject. AddHostedService<T> on
        // its own would make an instance that cannot be resolved as T.
        builder.Services.AddHostedService(service => service.GetRequiredService<RouterWakeDiscovery>());
        builder.Services.AddSingleton<WakeRelayService>();
        builder.Services.AddSingleton<WakeProbeService>();
        builder.Services.AddHostedService(service => service.GetRequiredService<WakeProbeService>());
        builder.Services.AddSingleton<MediaService>();
        builder.Services.AddSingleton<AudioService>();
        builder.Services.AddSingleton<HardwareMonitorService>();
        builder.Services.AddSingleton<StorageInfoService>();
        builder.Services.AddSingleton<StoragePerformanceService>();
        builder.Services.AddSingleton<SystemInfoService>();
        builder.Services.AddSingleton<NetworkQualityService>();
        builder.Services.AddSingleton<ProcessGpuService>();
        builder.Services.AddSingleton<ProcessNetworkService>();
        builder.Services.AddSingleton<StartupProgramInspector>();
        builder.Services.AddSingleton<ProgramIconService>();
        builder.Services.AddSingleton<ScreenshotService>();
        builder.Services.AddSingleton<FileTransferService>();
        builder.Services.AddSingleton<RemoteKeyboardService>();
        builder.Services.AddSingleton<MonitorPowerService>();
        builder.Services.AddSingleton<ProgramRegistryService>();
        builder.Services.AddSingleton<PowerScheduleStateStore>();
        builder.Services.AddSingleton<PowerScheduleService>();
        builder.Services.AddSingleton<SystemTelemetryCollector>();
        builder.Services.AddSingleton<TelemetryWorker>();
        builder.Services.AddHostedService(service => service.GetRequiredService<TelemetryWorker>());
        builder.Services.AddSingleton<RemoteLogonService>();
        builder.Services.AddHostedService(service => service.GetRequiredService<RemoteLogonService>());
        builder.Services.AddSingleton<CommandService>();
        // Registered only as a hosted service, so no endpoint here can inject it;
        // CloudPairingWorker below is the same, and only its static CreateBundleAsync is used.
        builder.Services.AddHostedService<AgentHealthHeartbeatService>();
        builder.Services.AddSingleton<RemoteRelayWorker>();
        builder.Services.AddHostedService(service => service.GetRequiredService<RemoteRelayWorker>());
        builder.Services.AddHostedService<CloudPairingWorker>();
        builder.Services.AddCors(cors => cors.AddDefaultPolicy(policy => policy
            .WithOrigins($"http://127.0.0.1:{options.Port}", $"http://localhost:{options.Port}")
            .AllowAnyHeader()
            .AllowAnyMethod()));
        // One fixed window shared by all callers: at most 8 requests per minute. A QueueLimit of 0
        // rejects the ninth request at once instead of holding it, with ASP.NET Core's default 503
        // status. The policy applies only where an endpoint opts in by name.
        builder.Services.AddRateLimiter(limiter => limiter.AddFixedWindowLimiter("pairing", rule =>
        {
            rule.PermitLimit = 8;
            rule.Window = TimeSpan.FromMinutes(1);
            rule.QueueLimit = 0;
        }));

        var app = builder.Build();
        // Both middlewares must be in the pipeline before endpoints run, or the CORS policy and
        // the pairing limit would never be applied.
        app.UseCors();
        app.UseRateLimiter();

        // Unauthenticated and reachable from any address, so it reveals only a fixed status
        // object.
        app.MapGet("/health", () => Results.Ok(new { status = "ok", service = "rigroom-agent" }));

        app.MapGet("/", (HttpContext context, AgentIdentityStore identity, PairingCodeService pairing, LocalAddressService addresses, AgentFeatureSettings settings) =>
        {
            // Remote callers get 404 rather than 401, so the route looks absent from the network.
            if (!IsLoopback(context)) return Results.NotFound();
            var current = pairing.Current;
            // The page reads the current pairing code on each request; its 60-second meta refresh
            // picks up a newly issued code.
            var html = BuildSetupPage(
                identity.DeviceId,
                options.DeviceName,
                current.Code,
                current.ExpiresAt,
                addresses.GetPreferredUrl(options.Port),
                settings.RemotePowerEnabled);
            return Results.Content(html, "text/html", Encoding.UTF8);
        });
        app.MapGet("/setup/qr", (HttpContext context, PairingCodeService pairing, LocalAddressService addresses) =>
        {
            if (!IsLoopback(context)) return Results.NotFound();
            var current = pairing.Current;
            var local = addresses.GetPreferredUrl(options.Port);
            // A missing relay URL becomes an empty relay parameter rather than an omitted one;
            // only the relay value is URL-escaped.
            var uri = $"rigroom://pair?code={current.Code}&relay={Uri.EscapeDataString(options.RelayUrl ?? string.Empty)}";
            // Error-correction level Q; GetGraphic(8) renders 8 pixels per QR module into a PNG.
            using var data = QRCoder.QRCodeGenerator.GenerateQrCode(uri, QRCoder.QRCodeGenerator.ECCLevel.Q);
            using var qr = new QRCoder.PngByteQRCode(data);
            return Results.File(qr.GetGraphic(8), "image/png");
        });
        // JSON form of the setup page for local tools, carrying the same pairing URI that the QR
        // image encodes.
        app.MapGet("/api/v1/setup", (HttpContext context, AgentIdentityStore identity, PairingCodeService pairing, LocalAddressService addresses, AgentFeatureSettings settings) =>
        {
            if (!IsLoopback(context)) return Results.NotFound();
            var current = pairing.Current;
            var local = addresses.GetPreferredUrl(options.Port);
            var uri = $"rigroom://pair?code={current.Code}&relay={Uri.EscapeDataString(options.RelayUrl ?? string.Empty)}";
            return Results.Ok(new SetupResponse(
                identity.DeviceId,
                options.DeviceName,
                current.Code,
                current.ExpiresAt,
                local,
                uri,
                settings.RemotePowerEnabled,
                options.RelayUrl,
                settings.PhoneConnectionsEnabled));
        });

        app.MapGet("/api/v1/settings", (HttpContext context, AgentFeatureSettings settings) =>
            IsLoopback(context) ? Results.Ok(ReadSettings(settings)) : Results.NotFound());
        app.MapPost("/api/v1/settings", (HttpContext context, AgentSettings request, AgentFeatureSettings settings) =>
        {
            if (!IsLoopback(context)) return Results.NotFound();
            try
            {
                // Every field is optional and only non-null ones are applied, so a request can
                // change one setting. They are applied in order, and changes made before a setter
                // throws are not undone here.
                if (request.RemotePowerEnabled is { } remotePower) settings.SetRemotePower(remotePower);
                if (request.PhoneConnectionsEnabled is { } phoneConnections) settings.SetPhoneConnections(phoneConnections);
                if (request.StartsWithWindows is { } startsWithWindows) settings.SetStartsWithWindows(startsWithWindows);
                if (request.FileTransferDirectory is { } directory) settings.SetFileTransferDirectory(directory);
            }
            catch (Exception exception) when (exception is InvalidOperationException or ArgumentException or IOException or UnauthorizedAccessException)
            {
                // ArgumentException appends " (Parameter 'name')" to its Message, and this strips
                // it. For example, "Folder not found. (Parameter 'path')" becomes "Folder not
                // found.". Exception types not listed in the filter are not caught here.
                var message = exception is ArgumentException { ParamName: { } name }
                    ? exception.Message.Replace($" (Parameter '{name}')", string.Empty)
                    : exception.Message;
                return Results.BadRequest(new { error = message });
            }
            return Results.Ok(ReadSettings(settings));
        });

        // No loopback or bearer check: the pairing code itself is the credential, which is why
        // this route carries the pairing rate limit.
        app.MapPost("/api/v1/pair", async (PairRequest request, AgentIdentityStore identity, AgentFeatureSettings settings, PairingCodeService pairing, LocalAddressService addresses, RouterWakeDiscovery routerDiscovery, CancellationToken cancellationToken) =>
        {
            // Checked before Consume, so while connections are off a valid code is returned with
            // 503 and is not spent.
            if (!settings.PhoneConnectionsEnabled)
            {
                return Results.Json(new { error = "Phone connections are turned off on this PC." }, statusCode: StatusCodes.Status503ServiceUnavailable);
            }
            // Any code that Consume rejects, wrong or expired, gets the same 401 message.
            if (!pairing.Consume(request.Code)) return Results.Json(new { error = "Pairing code is invalid or expired." }, statusCode: StatusCodes.Status401Unauthorized);
            // The caller's client name is passed into the bundle, which is built from the agent's
            // identity, local addresses and router discovery.
            return Results.Ok(await CloudPairingWorker.CreateBundleAsync(options, identity, addresses, routerDiscovery, request.ClientName, cancellationToken));
        }).RequireRateLimiting("pairing");

        app.MapGet("/api/v1/telemetry", (HttpRequest request, AgentIdentityStore identity, AgentFeatureSettings settings, TelemetryWorker telemetry) =>
        {
            // Authentication comes before the feature check, so callers without a token learn
            // nothing about whether phone connections are enabled.
            if (!TryAuthenticate(request, identity)) return Results.Unauthorized();
            if (!settings.PhoneConnectionsEnabled)
            {
                return Results.Json(new { error = "Phone connections are turned off on this PC." }, statusCode: StatusCodes.Status503ServiceUnavailable);
            }
            // Serves the worker's last snapshot, collecting one on this request only if none
            // exists yet.
            return Results.Ok(telemetry.Current ?? telemetry.CollectNow());
        });
        app.MapPost("/api/v1/commands", (HttpRequest request, CommandRequest command, AgentIdentityStore identity, AgentFeatureSettings settings, CommandService commands, TelemetryWorker telemetry) =>
        {
            if (!TryAuthenticate(request, identity)) return Results.Unauthorized();
            if (!settings.PhoneConnectionsEnabled)
            {
                return Results.Json(new CommandResult(false, "Phone connections are turned off on this PC."), statusCode: StatusCodes.Status503ServiceUnavailable);
            }
            // Compared case-insensitively. The Korean message tells the caller that a Windows
            // password can only be sent over the end-to-end encrypted remote connection, so this
            // plain HTTP route refuses it with 403.
            if (string.Equals(command.Command, "windows-login", StringComparison.OrdinalIgnoreCase))
            {
                return Results.Json(new CommandResult(false, "Windows 비밀번호는 종단간 암호화 원격 연결에서만 전송할 수 있습니다."), statusCode: StatusCodes.Status403Forbidden);
            }
            var result = commands.Execute(command);
            // Only accepted commands trigger a telemetry refresh, so the next read reflects the
            // change; rejected ones return 400 with the same result body.
            if (result.Accepted) telemetry.RequestRefresh();
            return result.Accepted ? Results.Ok(result) : Results.BadRequest(result);
        });
        app.MapGet("/api/v1/programs", (HttpRequest request, AgentIdentityStore identity, AgentFeatureSettings settings, ProgramRegistryService programs) =>
        {
            if (!TryAuthenticate(request, identity)) return Results.Unauthorized();
            if (!settings.PhoneConnectionsEnabled)
            {
                return Results.Json(new { error = "Phone connections are turned off on this PC." }, statusCode: StatusCodes.Status503ServiceUnavailable);
            }
            return Results.Ok(programs.Snapshot());
        });

        return app;
    }

    /// <summary>
    /// Packs the four current feature values into the shape used by both the settings GET and the
    /// POST reply.
    /// </summary>
    private static AgentSettings ReadSettings(AgentFeatureSettings settings) =>
        new(settings.RemotePowerEnabled, settings.PhoneConnectionsEnabled, settings.StartsWithWindows, settings.FileTransferDirectory);

    /// <summary>
    /// A missing header yields an empty string and fails the prefix test. The scheme name matches
    /// in any case, and the token is the remainder with surrounding whitespace trimmed.
    /// </summary>
    private static bool TryAuthenticate(HttpRequest request, AgentIdentityStore identity)
    {
        var header = request.Headers.Authorization.ToString();
        if (!header.StartsWith("Bearer ", StringComparison.OrdinalIgnoreCase)) return false;
        return identity.ValidateAccessToken(header["Bearer ".Length..].Trim());
    }

    /// <summary>
    /// A connection with no known remote address is treated as non-local.
    /// </summary>
    private static bool IsLoopback(HttpContext context)
    {
        var address = context.Connection.RemoteIpAddress;
        return address is not null && IPAddress.IsLoopback(address);
    }

    /// <summary>
    /// Device name, ID and URL are HTML-encoded before insertion. The code is split after its
    /// fourth character for display, e.g. "12345678" shows as "1234 5678". A code shorter than four
    /// characters makes the range slicing throw.
    /// </summary>
    private static string BuildSetupPage(string deviceId, string deviceName, string code, DateTimeOffset expiresAt, string directUrl, bool powerCommandsEnabled)
    {
        var safeDeviceName = WebUtility.HtmlEncode(deviceName);
        var safeDeviceId = WebUtility.HtmlEncode(deviceId);
        var safeUrl = WebUtility.HtmlEncode(directUrl);
        var codeSpacedHead = code[..4];
        var codeSpacedTail = code[4..];
        var codeDisplay = $"{codeSpacedHead} {codeSpacedTail}";
        // Shown in the server's local time zone as 24-hour HH:mm.
        var expiresTime = expiresAt.ToLocalTime().ToString("HH:mm");
        var powerStatus = powerCommandsEnabled ? "원격 전원 제어 허용" : "원격 전원 제어 잠김";
        // The $$ raw string leaves single CSS braces literal and interpolates only {{...}}. The QR
        // image URL carries the expiry as Unix seconds, so a new code gets a new image URL and
        // bypasses any cached PNG.
        return $$"""
        <!doctype html><html lang="ko"><head><meta charset="utf-8"><meta name="viewport" content="width=device-width,initial-scale=1">
        <meta http-equiv="refresh" content="60"><title>RigRoom · {{safeDeviceName}}</title><style>
        :root{font-family:"Segoe UI Variable","Segoe UI",system-ui,sans-serif;background:#f7f6f2;color:#23272b}*{box-sizing:border-box}
        body{min-height:100vh;margin:0;padding:0;background:#f7f6f2}.top{height:58px;display:flex;align-items:center;border-bottom:1px solid #d2d4d3;background:#eceeef;padding:0 28px;font-size:18px;font-weight:700}
        main{width:min(820px,100%);margin:0 auto;padding:42px 28px 52px}.heading{display:flex;align-items:end;justify-content:space-between;gap:20px;padding-bottom:20px;border-bottom:1px solid #d2d4d3}
        .eyebrow{color:#667078;font-size:11px;letter-spacing:.08em;text-transform:uppercase}h1{margin:5px 0 0;font-size:28px;letter-spacing:-.035em}.device{font:12px Consolas,monospace;color:#667078}
        .body{display:grid;grid-template-columns:210px 1fr;gap:42px;padding:34px 0;align-items:start}.qr{width:210px;height:210px;padding:8px;background:#fff;border:1px solid #d2d4d3}.qr img{display:block;width:100%;height:100%}
        .info{border-top:1px solid #d2d4d3}.row{display:grid;grid-template-columns:128px minmax(0,1fr);gap:16px;align-items:center;min-height:58px;border-bottom:1px solid #e0e1df}.row span{color:#667078;font-size:12px}.row strong{font:500 14px Consolas,monospace;overflow-wrap:anywhere}.row .code{font-size:29px;letter-spacing:.1em;color:#233f5f}
        .meta{margin-top:14px;color:#667078;font-size:11px;line-height:1.55}.status{color:#33774f}.note{padding-top:19px;border-top:1px solid #d2d4d3;color:#667078;font-size:12px;line-height:1.7}
        @media(max-width:590px){.top{height:54px;padding:0 16px}main{padding:28px 16px 40px}.heading{align-items:start;flex-direction:column;gap:9px}.body{grid-template-columns:1fr;gap:25px}.qr{width:200px;height:200px}.row{grid-template-columns:105px 1fr}.row .code{font-size:26px} }
        </style></head><body><header class="top">RigRoom</header><main><div class="heading"><div><span class="eyebrow">이 PC 등록하기</span><h1>{{safeDeviceName}}</h1></div><span class="device">{{safeDeviceId}}</span></div>
        <section class="body"><div class="qr"><img src="/setup/qr?v={{expiresAt.ToUnixTimeSeconds()}}" alt="페어링 QR 코드"></div><div><div class="info">
        <div class="row"><span>페어링 코드</span><strong class="code">{{codeDisplay}}</strong></div><div class="row"><span>PC 주소</span><strong>{{safeUrl}}</strong></div><div class="row"><span>만료 시간</span><strong>{{expiresTime}}</strong></div></div>
        <div class="meta">이 코드는 한 번만 사용할 수 있습니다. · <span class="status">{{powerStatus}}</span></div></div></section>
        <div class="note">휴대폰이 LTE이거나 다른 Wi-Fi에 있어도 RigRoom 앱에 이 코드를 입력하면 등록됩니다. 등록이 끝나면 현재 코드는 즉시 폐기됩니다.</div></main></body></html>
        """;
    }
}
