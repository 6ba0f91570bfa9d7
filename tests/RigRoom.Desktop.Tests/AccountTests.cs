using System.Net;
using System.Reflection;
using System.Text;

namespace RigRoom.Desktop.Tests;

/// <summary>
/// LordarioAccountService's device sign-in against an account server played by an HttpListener on loopback:
/// its client is pointed at the listener, the browser is stubs/xdg-open.
/// </summary>
public sealed class AccountTests : IDisposable
{
    private const string Account = """{"id":"a1","nickname":"Tester","role":"user","isAdmin":false,"premium":false,"premiumProducts":[],"providers":[{"provider":"google","label":"Google"}]}""";
    private static readonly FieldInfo HttpField = Field("Http"), TokenField = Field("_token");
    private readonly string _tokenPath = (string)Field("TokenPath").GetValue(null)!;
    private readonly byte[]? _savedToken;
    private readonly object? _savedHttp = HttpField.GetValue(null), _savedTokenValue = TokenField.GetValue(null);
    private readonly string? _savedPath = Environment.GetEnvironmentVariable("PATH");
    private readonly HttpListener _listener = new();
    private readonly int _port = StandIns.FreePort();
    private readonly List<string> _requests = [];
    private Func<HttpListenerRequest, (int Status, string Body)> _answer = _ => (404, "{}");

    public AccountTests()
    {
        _savedToken = File.Exists(_tokenPath) ? File.ReadAllBytes(_tokenPath) : null;
        _listener.Prefixes.Add($"http://127.0.0.1:{_port}/");
        _listener.Start();
        _ = ServeAsync();
        HttpField.SetValue(null, new HttpClient(new ToListener(_port)) { Timeout = TimeSpan.FromSeconds(20) });
        Environment.SetEnvironmentVariable("PATH", StandIns.Stubs + Path.PathSeparator + _savedPath);
    }

    [Fact]
    public async Task SignIn_PollsUntilApproved_RefreshRestores_And401SignsOut()
    {
        var opened = false;
        var polls = 0;
        _answer = request => request.Url!.AbsolutePath switch
        {
            "/api/account/device/start" => (200, Started("BCDF-GHJK", "s3cret")),
            "/device" when request.Url.Query == "?code=BCDF-GHJK" => (200, (opened = true).ToString()),
            "/api/account/device/status" when ++polls < 2 || !opened => (200, """{"status":"pending"}"""),
            "/api/account/device/status" => (200, $$"""{"status":"approved","token":"token-1","account":{{Account}}}"""),
            "/api/account/me" when request.Headers["Authorization"] == "Bearer token-1" => (200, $$"""{"account":{{Account}}}"""),
            _ => (401, """{"error":"unauthorized"}"""),
        };

        var account = await LordarioAccountService.SignInAsync("google", false, null);
        Assert.Equal("Tester", account!.Nickname);
        Assert.False(account.Premium);
        Assert.Equal(2, polls);
        Assert.Contains("POST /api/account/device/start {\"provider\":\"google\",\"intent\":\"login\",\"nickname\":null}", _requests);
        Assert.Contains("POST /api/account/device/status {\"code\":\"BCDF-GHJK\",\"secret\":\"s3cret\"}", _requests);
        Assert.Equal("token-1", LordarioSecureTokenStore.Load(_tokenPath));
        Assert.True(await LordarioAccountService.RefreshAsync());
        Assert.Equal("a1", LordarioAccountService.Current!.Id);

        _answer = _ => (401, """{"error":"unauthorized"}""");
        Assert.False(await LordarioAccountService.RefreshAsync());
        Assert.Null(LordarioAccountService.Current);
        Assert.False(File.Exists(_tokenPath));

        // Signing up sends the nickname the person entered (this server refuses it).
        await Assert.ThrowsAsync<InvalidOperationException>(() => LordarioAccountService.SignInAsync("google", true, "Rigger"));
        Assert.Contains("POST /api/account/device/start {\"provider\":\"google\",\"intent\":\"signup\",\"nickname\":\"Rigger\"}", _requests);
    }

    [Theory]
    [InlineData(404, """{"error":"expired"}""", typeof(TimeoutException))]
    [InlineData(403, """{"error":"registration_required"}""", typeof(InvalidOperationException))]
    public async Task SignIn_ReportsAnExpiredOrRefusedSignIn(int status, string body, Type refusal)
    {
        _answer = request => request.Url!.AbsolutePath == "/api/account/device/start"
            ? (200, Started("C", "S"))
            : (status, body);
        var error = await Assert.ThrowsAnyAsync<Exception>(() => LordarioAccountService.SignInAsync("kakao", false, null));
        Assert.IsType(refusal, error);
        Assert.DoesNotContain("registration_required", error.Message);
        Assert.Null(LordarioAccountService.Current);
        Assert.False(File.Exists(_tokenPath));
    }

    public void Dispose()
    {
        _listener.Close();
        HttpField.SetValue(null, _savedHttp);
        TokenField.SetValue(null, _savedTokenValue);
        typeof(LordarioAccountService).GetProperty("Current")!.SetValue(null, null);
        Environment.SetEnvironmentVariable("PATH", _savedPath);
        if (_savedToken is null) File.Delete(_tokenPath);
        else File.WriteAllBytes(_tokenPath, _savedToken);
    }

    private string Started(string code, string secret) =>
        $$"""{"code":"{{code}}","secret":"{{secret}}","verificationUriComplete":"http://127.0.0.1:{{_port}}/device?code={{code}}"}""";

    private async Task ServeAsync()
    {
        while (_listener.IsListening)
        {
            HttpListenerContext context;
            try { context = await _listener.GetContextAsync(); }
            catch (Exception error) when (error is HttpListenerException or ObjectDisposedException) { return; }
            using var reader = new StreamReader(context.Request.InputStream);
            var received = $"{context.Request.HttpMethod} {context.Request.Url!.AbsolutePath} {await reader.ReadToEndAsync()}".TrimEnd();
            lock (_requests) _requests.Add(received);
            var (status, body) = _answer(context.Request);
            var bytes = Encoding.UTF8.GetBytes(body);
            context.Response.StatusCode = status;
            context.Response.ContentType = "application/json";
            context.Response.OutputStream.Write(bytes, 0, bytes.Length);
            context.Response.Close();
        }
    }

    private static FieldInfo Field(string name) =>
        typeof(LordarioAccountService).GetField(name, BindingFlags.NonPublic | BindingFlags.Static)!;
}
