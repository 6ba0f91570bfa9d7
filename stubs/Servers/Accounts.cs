// Stand-in for the LORDARIO account server (https://accounts.example) that LordarioAccountService signs in with.
// Device sign-in: POST /api/account/device/start {provider: google|naver|kakao, intent: login|signup}
//   → {code, secret, verificationUri, verificationUriComplete, expiresIn, interval}; fetching verificationUriComplete
//   (GET /device?code=..., what the person does in the browser) approves it; POST /api/account/device/status {code, secret}
//   → {"status":"pending"}, then once {"status":"approved", token, account}; 404 when unknown or expired (10 minutes),
//   403 for a wrong secret. GET /api/account/me (Bearer token) → {account}; POST /api/account/logout ends the token;
//   both 401 without a valid token. GET /premium is the premium page. One account per provider, kept in memory.
// Accounts are never premium: nothing here can make one premium (a test that needs premium runs its own server).
using System.Security.Cryptography;
using System.Text;

namespace RigRoom.Servers;

public sealed class Accounts
{
    private static readonly TimeSpan SignInLifetime = TimeSpan.FromMinutes(10);
    private static readonly Dictionary<string, string> ProviderLabels = new(StringComparer.Ordinal)
    {
        ["google"] = "Google",
        ["naver"] = "NAVER",
        ["kakao"] = "Kakao",
    };

    private readonly object _gate = new();
    private readonly Dictionary<string, DeviceSignIn> _signIns = new(StringComparer.Ordinal);
    private readonly Dictionary<string, Account> _accountsByProvider = new(StringComparer.Ordinal);
    private readonly Dictionary<string, Account> _accountsByToken = new(StringComparer.Ordinal);

    private sealed record StartRequest(string? Provider, string? Intent);
    private sealed record StatusRequest(string? Code, string? Secret);
    private sealed record Account(string Id, string Nickname, string Provider);
    private sealed class DeviceSignIn(string code, string secret, string provider, DateTimeOffset expiresAt)
    {
        public string Code => code;
        public string Secret => secret;
        public string Provider => provider;
        public DateTimeOffset ExpiresAt => expiresAt;
        public bool Approved;
    }

    public void Map(WebApplication app)
    {
        app.MapPost("/api/account/device/start", Start);
        app.MapGet("/device", Verify);
        app.MapPost("/api/account/device/status", Status);
        app.MapGet("/api/account/me", (HttpContext context) =>
            FindAccount(context) is { } account ? Results.Json(new { account = Describe(account) }) : Unauthorized());
        app.MapPost("/api/account/logout", (HttpContext context) =>
        {
            lock (_gate)
            {
                return BearerToken(context) is { } token && _accountsByToken.Remove(token)
                    ? Results.Json(new { ok = true })
                    : Unauthorized();
            }
        });
        app.MapGet("/premium", () => Page("RigRoom Premium", "Premium cannot be bought from this stand-in account server; accounts here are not premium."));
    }

    private IResult Start(StartRequest request, HttpContext context)
    {
        if (request.Provider is null || !ProviderLabels.ContainsKey(request.Provider))
            return Results.Json(new { error = "invalid_provider" }, statusCode: 400);
        if (request.Intent is not ("login" or "signup"))
            return Results.Json(new { error = "invalid_intent" }, statusCode: 400);
        const string letters = "BCDFGHJKLMNPQRSTVWXZ";
        var code = string.Create(9, 0, (span, _) =>
        {
            for (var index = 0; index < span.Length; index++)
                span[index] = index == 4 ? '-' : letters[RandomNumberGenerator.GetInt32(letters.Length)];
        });
        var signIn = new DeviceSignIn(code, RandomToken(), request.Provider, DateTimeOffset.UtcNow + SignInLifetime);
        lock (_gate)
        {
            foreach (var expired in _signIns.Values.Where(item => item.ExpiresAt <= DateTimeOffset.UtcNow).ToArray())
                _signIns.Remove(expired.Code);
            _signIns[code] = signIn;
        }
        var verificationUri = $"{context.Request.Scheme}://{context.Request.Host}/device";
        return Results.Json(new
        {
            code,
            secret = signIn.Secret,
            verificationUri,
            verificationUriComplete = $"{verificationUri}?code={Uri.EscapeDataString(code)}",
            expiresIn = (int)SignInLifetime.TotalSeconds,
            interval = 2,
        });
    }

    private IResult Verify(string? code)
    {
        lock (_gate)
        {
            if (code is null || !_signIns.TryGetValue(code, out var signIn) || signIn.ExpiresAt <= DateTimeOffset.UtcNow)
                return Page("RigRoom sign-in", "This sign-in code is unknown or has expired.", 404);
            signIn.Approved = true;
            return Page("RigRoom sign-in", $"Signed in with {ProviderLabels[signIn.Provider]}. You can return to RigRoom.");
        }
    }

    private IResult Status(StatusRequest request)
    {
        lock (_gate)
        {
            if (request.Code is null || !_signIns.TryGetValue(request.Code, out var signIn) || signIn.ExpiresAt <= DateTimeOffset.UtcNow)
                return Results.Json(new { error = "expired" }, statusCode: 404);
            if (!CryptographicOperations.FixedTimeEquals(Encoding.UTF8.GetBytes(request.Secret ?? ""), Encoding.UTF8.GetBytes(signIn.Secret)))
                return Results.Json(new { error = "invalid_secret" }, statusCode: 403);
            if (!signIn.Approved) return Results.Json(new { status = "pending" });

            _signIns.Remove(signIn.Code);
            if (!_accountsByProvider.TryGetValue(signIn.Provider, out var account))
            {
                account = new Account(Guid.NewGuid().ToString("N"), ProviderLabels[signIn.Provider] + " user", signIn.Provider);
                _accountsByProvider[signIn.Provider] = account;
            }
            var token = RandomToken();
            _accountsByToken[token] = account;
            return Results.Json(new { status = "approved", token, account = Describe(account) });
        }
    }

    private Account? FindAccount(HttpContext context)
    {
        lock (_gate) return BearerToken(context) is { } token && _accountsByToken.TryGetValue(token, out var account) ? account : null;
    }

    private static string? BearerToken(HttpContext context)
    {
        var header = context.Request.Headers.Authorization.ToString();
        return header.StartsWith("Bearer ", StringComparison.Ordinal) && header.Length > 7 ? header[7..] : null;
    }

    private static object Describe(Account account) => new
    {
        id = account.Id,
        nickname = account.Nickname,
        role = "user",
        isAdmin = false,
        premium = false,
        premiumProducts = Array.Empty<string>(),
        providers = new[] { new { provider = account.Provider, label = ProviderLabels[account.Provider] } },
    };

    private static IResult Unauthorized() => Results.Json(new { error = "unauthorized" }, statusCode: 401);

    private static string RandomToken() => Convert.ToBase64String(RandomNumberGenerator.GetBytes(32)).TrimEnd('=').Replace('+', '-').Replace('/', '_');

    private static IResult Page(string title, string text, int status = 200) => Results.Content(
        $"<!doctype html><html><head><meta charset=\"utf-8\"><title>{title}</title></head><body><h1>{title}</h1><p>{text}</p></body></html>",
        "text/html; charset=utf-8",
        Encoding.UTF8,
        status);
}
