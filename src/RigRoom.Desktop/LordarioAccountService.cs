/*
 * Keeps one account session for the whole process in static state: a bearer token, read from the
 * encrypted token file when the class is first used, and the last account the server returned.
 * SignInAsync runs a device-code flow. It asks the server for a code and secret, opens the
 * verification page in the browser, then polls until the sign-in is approved and saves the
 * returned token. RefreshAsync re-reads the account with that token, and ApplyAuthorization lets
 * other requests carry it. Sign-out clears the token, the account and the stored file, and server
 * error codes are turned into localized messages.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;

namespace RigRoom.Desktop;

internal static class LordarioAccountService
{
    private const string Origin = "https://accounts.example";
    /// <summary>
    /// One client is shared by every call; a request slower than 20 seconds throws. RefreshAsync
    /// swallows that, but SignInAsync lets it propagate to the caller.
    /// </summary>
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(20) };
    private static readonly string TokenPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "LORDARIO", "RigRoom", "account.dat");
    /// <summary>
    /// Read once by the static initializer; a missing or undecryptable file leaves this null, so
    /// the user starts signed out.
    /// </summary>
    private static string? _token = LordarioSecureTokenStore.Load(TokenPath);

    /// <summary>
    /// Stays null until RefreshAsync or SignInAsync succeeds, and is reset by sign-out.
    /// </summary>
    public static LordarioAccount? Current { get; private set; }
    public static string PremiumPageUrl => $"{Origin}/premium";

    /// <summary>
    /// With no token the header is left untouched and the request goes out anonymous.
    /// </summary>
    internal static void ApplyAuthorization(HttpRequestMessage request)
    {
        if (!string.IsNullOrWhiteSpace(_token))
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", _token);
    }

    /// <summary>
    /// Returns true only when the server confirmed the account. A 401 or 403 ends the local
    /// session. Other failing statuses keep the session but return false. Any exception, including
    /// network errors, cancellation or a missing "account" property, returns true only if an
    /// earlier account is still held, so an offline start keeps the last known state.
    /// </summary>
    public static async Task<bool> RefreshAsync(CancellationToken cancellationToken = default)
    {
        if (string.IsNullOrWhiteSpace(_token)) { Current = null; return false; }
        using var request = new HttpRequestMessage(HttpMethod.Get, $"{Origin}/api/account/me");
        ApplyAuthorization(request);
        try
        {
            using var response = await Http.SendAsync(request, cancellationToken);
            if (!response.IsSuccessStatusCode)
            {
                if (response.StatusCode is HttpStatusCode.Unauthorized or HttpStatusCode.Forbidden) SignOutLocal();
                return false;
            }
            using var document = JsonDocument.Parse(await response.Content.ReadAsStringAsync(cancellationToken));
            Current = ReadAccount(document.RootElement.GetProperty("account"));
            return true;
        }
        catch { return Current is not null; }
    }

    /// <summary>
    /// Only "google", "naver" and "kakao" are accepted; signUp selects the "signup" or "login"
    /// intent. Polling runs at most 120 times with a 2.5-second delay, so the browser step has
    /// about 300 seconds before the final TimeoutException.
    /// </summary>
    public static async Task<LordarioAccount?> SignInAsync(string provider, bool signUp, string? nickname, Action<string>? status = null, CancellationToken cancellationToken = default)
    {
        if (provider is not ("google" or "naver" or "kakao")) throw new ArgumentOutOfRangeException(nameof(provider));
        status?.Invoke(DesktopLocalization.Text("브라우저 로그인을 준비하는 중…", "Preparing browser sign-in…", "正在准备浏览器登录…", "ブラウザーでのログインを準備中…"));
        using var start = await Http.PostAsync($"{Origin}/api/account/device/start", Json(new { provider, intent = signUp ? "signup" : "login", nickname }), cancellationToken);
        // The body is parsed before the status check so a failed start can still report the
        // server's "error" code; a non-JSON body throws JsonException out of this method.
        using var startJson = JsonDocument.Parse(await start.Content.ReadAsStringAsync(cancellationToken));
        if (!start.IsSuccessStatusCode)
            throw new InvalidOperationException(AccountError(startJson.RootElement, DesktopLocalization.Text("로그인을 시작하지 못했습니다.", "Could not start sign-in.", "无法开始登录。", "ログインを開始できませんでした。")));
        var root = startJson.RootElement;
        // The code and secret from the start reply identify this sign-in on every status poll.
        var code = root.GetProperty("code").GetString()!; var secret = root.GetProperty("secret").GetString()!;
        OpenBrowser(root.GetProperty("verificationUriComplete").GetString()!);
        status?.Invoke(DesktopLocalization.Text("브라우저에서 로그인을 완료해 주세요.", "Complete sign-in in your browser.", "请在浏览器中完成登录。", "ブラウザーでログインを完了してください。"));
        for (var attempt = 0; attempt < 120; attempt++)
        {
            await Task.Delay(TimeSpan.FromSeconds(2.5), cancellationToken);
            using var check = await Http.PostAsync($"{Origin}/api/account/device/status", Json(new { code, secret }), cancellationToken);
            // A gateway's error page between polls is not the server's answer: keep polling.
            if (!check.IsSuccessStatusCode && check.StatusCode != HttpStatusCode.NotFound && check.Content.Headers.ContentType?.MediaType != "application/json") continue;
            // Past the filter, the reply is a success, a 404, or an error that carries a JSON
            // body.
            using var checkJson = JsonDocument.Parse(await check.Content.ReadAsStringAsync(cancellationToken));
            // A 404 means the server no longer knows the code, so waiting longer cannot help.
            if (check.StatusCode == HttpStatusCode.NotFound)
                throw new TimeoutException(DesktopLocalization.Text("연결 시간이 만료되었습니다.", "The connection expired.", "连接已过期。", "接続の有効期限が切れました。"));
            // A JSON error naming an "error" code ends the sign-in; any other failing reply just
            // waits for the next poll.
            if (!check.IsSuccessStatusCode)
            {
                if (checkJson.RootElement.TryGetProperty("error", out _))
                    throw new InvalidOperationException(AccountError(checkJson.RootElement, DesktopLocalization.Text("로그인을 완료하지 못했습니다.", "Could not complete sign-in.", "无法完成登录。", "ログインを完了できませんでした。")));
                continue;
            }
            // A successful reply whose status is not "approved" means the browser step is still
            // pending, so the loop goes on.
            if (checkJson.RootElement.TryGetProperty("status", out var signInStatus) && signInStatus.GetString() == "approved")
            {
                _token = checkJson.RootElement.GetProperty("token").GetString();
                Current = ReadAccount(checkJson.RootElement.GetProperty("account"));
                // Current is set even when the token is blank, but only a non-blank token is
                // written to disk.
                if (!string.IsNullOrWhiteSpace(_token)) LordarioSecureTokenStore.Save(TokenPath, _token);
                status?.Invoke(DesktopLocalization.Text("로그인 완료", "Signed in", "登录完成", "ログインしました"));
                return Current;
            }
        }
        throw new TimeoutException(DesktopLocalization.Text("로그인 확인 시간이 초과되었습니다.", "Sign-in confirmation timed out.", "登录确认超时。", "ログイン確認がタイムアウトしました。"));
    }

    /// <summary>
    /// Server logout is best effort: any failure is ignored, and the local session is always
    /// cleared afterwards.
    /// </summary>
    public static async Task SignOutAsync()
    {
        if (!string.IsNullOrWhiteSpace(_token))
        {
            using var request = new HttpRequestMessage(HttpMethod.Post, $"{Origin}/api/account/logout") { Content = Json(new { }) };
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", _token);
            try { using var response = await Http.SendAsync(request); } catch { }
        }
        SignOutLocal();
    }

    public static void OpenPremiumPage()
    {
        OpenBrowser(PremiumPageUrl);
    }

    // Mono off Windows finds xdg-open for a shell-opened address but never runs it: start xdg-open itself there.
    private static void OpenBrowser(string url) =>
        Process.Start(OperatingSystem.IsWindows() ? new ProcessStartInfo(url) { UseShellExecute = true } : new ProcessStartInfo("xdg-open", "\"" + url + "\"") { UseShellExecute = false })?.Dispose();

    /// <summary>
    /// "id" and "role" are required, and GetProperty throws without them; the other fields are
    /// optional. For example, a missing "premium" gives false, a null role becomes "user", and ["",
    /// "RigRoom"] in premiumProducts keeps only "RigRoom".
    /// </summary>
    private static LordarioAccount ReadAccount(JsonElement value)
    {
        var providers = value.TryGetProperty("providers", out var p) ? p.EnumerateArray().Select(item => new LordarioProvider(item.GetProperty("provider").GetString() ?? "", item.GetProperty("label").GetString() ?? "")).ToArray() : Array.Empty<LordarioProvider>();
        var products = value.TryGetProperty("premiumProducts", out var items) ? items.EnumerateArray().Select(item => item.GetString() ?? "").Where(item => item.Length > 0).ToArray() : Array.Empty<string>();
        return new(value.GetProperty("id").GetString() ?? "", value.TryGetProperty("nickname", out var name) ? name.GetString() ?? "" : "", value.GetProperty("role").GetString() ?? "user", value.TryGetProperty("isAdmin", out var admin) && admin.GetBoolean(), value.TryGetProperty("premium", out var premium) && premium.GetBoolean(), products, providers);
    }
    /// <summary>
    /// Serializes anonymous objects as UTF-8 JSON bodies; a null nickname is sent as a JSON null.
    /// </summary>
    private static StringContent Json(object value) => new(JsonSerializer.Serialize(value), Encoding.UTF8, "application/json");
    private static string Error(JsonElement root, string fallback) => root.TryGetProperty("error", out var value) ? value.GetString() ?? fallback : fallback;
    /// <summary>
    /// Known codes become localized sentences; an unknown code, or the fallback when there is no
    /// "error" property, is returned unchanged.
    /// </summary>
    private static string AccountError(JsonElement root, string fallback)
    {
        var code = Error(root, fallback);
        return code switch
        {
            "nickname_taken" => DesktopLocalization.Text("이미 사용 중인 닉네임입니다.", "That nickname is already in use.", "该昵称已被使用。", "そのニックネームは使用されています。"),
            "already_registered" => DesktopLocalization.Text("이미 가입된 계정입니다.", "This account is already registered.", "该账号已注册。", "登録済みのアカウントです。"),
            "invalid_nickname" => DesktopLocalization.Text("닉네임은 문자와 숫자를 사용해 2~20자로 입력해 주세요.", "Use 2–20 letters or numbers for the nickname.", "昵称请使用 2～20 个文字或数字。", "ニックネームは文字と数字を使って2〜20文字で入力してください。"),
            "registration_required" => DesktopLocalization.Text("처음 이용하는 계정입니다. 회원가입을 선택해 주세요.", "This account is new. Choose Sign up.", "这是首次使用的账户。请选择注册。", "初めて利用するアカウントです。新規登録を選んでください。"),
            _ => code
        };
    }
    /// <summary>
    /// Clears memory and disk together, so a later restart also begins signed out.
    /// </summary>
    private static void SignOutLocal() { _token = null; Current = null; LordarioSecureTokenStore.Delete(TokenPath); }
}

internal sealed record LordarioProvider(string Provider, string Label);
internal sealed record LordarioAccount(string Id, string Nickname, string Role, bool IsAdmin, bool Premium, string[] PremiumProducts, LordarioProvider[] Providers)
{
    /// <summary>
    /// Admins pass every check; otherwise the match ignores case, so "rigroom" matches a granted
    /// "RigRoom".
    /// </summary>
    public bool HasPremium(string product) => IsAdmin || PremiumProducts.Contains(product, StringComparer.OrdinalIgnoreCase);
}
