/*
 * Runs a small HTTP endpoint on the loopback interface for a browser extension that sends
 * timetables. Connect validates the school address, starts the listener once and returns a local
 * connect URL carrying a per-instance random token. Accept hands each incoming client off without
 * waiting on it. Authorized checks a Bearer header against the token in constant time. Respond,
 * RespondHtml and TryError all write a complete one-shot response through Write, and Dispose stops
 * the listener.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace Dradarex.Core;

/// <summary>
/// Thrown when a previously sent timetable is still waiting to be confirmed or cancelled in the
/// app.
/// </summary>
public sealed class ImportPreviewBusyException : Exception
{
    public ImportPreviewBusyException() : base("挂挂中已有待确认的课表，请先确认或取消，再重新发送。") { }
}

/// <summary>本机课表连接器协议。</summary>
public sealed partial class TimetableBridge(Func<string, Task> receive, int port = TimetableBridge.DefaultPort,
    Func<Task<TimetableTerm>>? readTerm = null) : IDisposable
{
    public const int DefaultPort = 17643;
    /// <summary>
    /// 2,097,152 bytes is 2 MiB.
    /// </summary>
    private const int MaxBody = 2_097_152;
    /// <summary>浏览器扩展的版本号，与 browser-extension/manifest.json 保持一致。</summary>
    public static string BrowserExtensionVersion { get; } = ReadBrowserExtensionVersion();
    private readonly CancellationTokenSource stop = new();
    /// <summary>
    /// A fresh 32 bytes per instance, so each new bridge invalidates tokens issued by an earlier
    /// one.
    /// </summary>
    private readonly byte[] tokenBytes = RandomNumberGenerator.GetBytes(32);
    private readonly Func<string, Task> receiveTimetable = receive;
    private readonly int requestedPort = port;
    private readonly Func<Task<TimetableTerm>>? termReader = readTerm;
    private TcpListener? listener;
    private string schoolUrl = "";

    /// <summary>
    /// Runs during static initialization, so a missing manifest resource or a null version surfaces
    /// when the type is first used.
    /// </summary>
    private static string ReadBrowserExtensionVersion()
    {
        using var s = typeof(TimetableBridge).Assembly
            .GetManifestResourceStream("Dradarex.BrowserExtension.Manifest.json")
            ?? throw new InvalidDataException("未找到课表扩展版本信息，请重新编译完整源码包。");
        using var json = JsonDocument.Parse(s);
        return json.RootElement.GetProperty("version").GetString()
            ?? throw new InvalidDataException("课表扩展版本信息为空。");
    }

    /// <summary>
    /// Once started, this reports the port actually bound rather than the requested one.
    /// </summary>
    public int Port => listener is { LocalEndpoint: IPEndPoint endpoint } ? endpoint.Port : requestedPort;
    public string BaseUrl => $"http://127.0.0.1:{Port}";
    public string Token => Convert.ToHexString(tokenBytes).ToLowerInvariant();

    /// <summary>
    /// Accepts only absolute http or https addresses with no user info that are not loopback. It
    /// returns the normalized AbsoluteUri and throws InvalidDataException otherwise.
    /// </summary>
    public static string ValidateSchoolUrl(string value)
    {
        if (!Uri.TryCreate(value.Trim(), UriKind.Absolute, out var url) || url.Scheme is not ("https" or "http")
            || !string.IsNullOrEmpty(url.UserInfo) || url.IsLoopback)
            throw new InvalidDataException("请输入学校官方教务系统的 http 或 https 地址。");
        return url.AbsoluteUri;
    }

    /// <summary>
    /// Later calls only replace the school address and reuse the running listener. The token
    /// travels in the URL fragment, which browsers do not send in requests.
    /// </summary>
    public string Connect(string url)
    {
        schoolUrl = ValidateSchoolUrl(url);
        if (listener == null)
        {
            var started = new TcpListener(IPAddress.Loopback, requestedPort);
            started.Start();
            listener = started;
            Task.Run(Accept);
        }
        return BaseUrl + "/connect#token=" + Token;
    }

    private async Task Accept()
    {
        try
        {
            while (!stop.IsCancellationRequested)
            {
                var client = await listener!.AcceptTcpClientAsync(stop.Token);
                // The client task is not awaited, so one slow connection does not hold up the
                // accept loop.
                _ = Handle(client);
            }
        }
        catch (Exception e) when (e is OperationCanceledException or ObjectDisposedException or SocketException) { }
    }

    private bool Authorized(string? value)
    {
        // Expects "Bearer " followed by 64 hex digits, in either case. Odd-length or non-hex input
        // throws FormatException and is treated as unauthorized.
        if (value == null || !value.StartsWith("Bearer ", StringComparison.Ordinal)) return false;
        try
        {
            var actual = Convert.FromHexString(value[7..]);
            return actual.Length == tokenBytes.Length && CryptographicOperations.FixedTimeEquals(actual, tokenBytes);
        }
        catch (FormatException) { return false; }
    }

    private static async Task TryError(NetworkStream stream, int code, string message)
    {
        // Best effort only: the send is cut off after two seconds, and any failure is swallowed
        // because the connection may already be gone.
        try { using var quickClose = new CancellationTokenSource(TimeSpan.FromSeconds(2)); await Respond(stream, code, new { error = message }, quickClose.Token); }
        catch { }
    }

    private static Task Respond(NetworkStream stream, int code, object body, CancellationToken token) =>
        Write(stream, code, "application/json; charset=utf-8", JsonSerializer.Serialize(body, DataStore.JsonOptions), token);

    private static Task RespondHtml(NetworkStream stream, string html, CancellationToken token) =>
        Write(stream, 200, "text/html; charset=utf-8", html, token);

    private static async Task Write(NetworkStream stream, int code, string type, string text, CancellationToken token)
    {
        var body = Encoding.UTF8.GetBytes(text);
        // Content-Length counts the UTF-8 bytes, not characters. Connection: close ends each
        // exchange after one response.
        var header = Encoding.ASCII.GetBytes($"HTTP/1.1 {code} Response\r\n" +
                                             $"Content-Type: {type}\r\nContent-Length: {body.Length}\r\n" +
                                             "Connection: close\r\nCache-Control: no-store\r\n" +
                                             "X-Content-Type-Options: nosniff\r\nReferrer-Policy: no-referrer\r\n" +
                                             "Content-Security-Policy: default-src 'none'; style-src 'unsafe-inline'; frame-ancestors 'none'\r\n\r\n");
        await stream.WriteAsync(header.AsMemory(), token);
        await stream.WriteAsync(body.AsMemory(), token);
    }

    /// <summary>
    /// The double-dollar raw string keeps CSS single braces literal, and the version is
    /// HTML-encoded before insertion.
    /// </summary>
    private static readonly string ConnectPage = $$"""
<!doctype html><html lang="zh-CN"><meta charset="utf-8"><meta name="viewport" content="width=device-width,initial-scale=1">
<title>连接挂挂 · 教务导入</title><style>body{max-width:650px;margin:80px auto;padding:24px;font:16px/1.8 'Microsoft YaHei',sans-serif;background:#f5f7f6;color:#24332f}article{background:white;border:1px solid #d3ddd8;border-radius:14px;padding:28px}h1{font-size:26px}code{background:#e7eeeb;padding:3px 7px}</style>
<article><h1>挂挂 · 教务导入</h1><p id="dradarexConnectStatus">正在连接课表扩展…</p>
<p id="dradarexConnectHelp">首次使用或更新：在 Chrome / Edge 的扩展管理页加载新版包里的 <code>browser-extension</code> 文件夹，然后刷新本页。已安装时，用 v{{WebUtility.HtmlEncode(BrowserExtensionVersion)}} 文件更新原扩展目录并重新加载，以传递已填写的节次作息。</p>
<p>连接成功后会自动打开教务系统。自行登录并进入个人课表，再点击扩展“读取课表” → “发送到挂挂”。</p></article></html>
""";

    public void Dispose()
    {
        // Cancelling first stops the accept loop before the listener is stopped.
        stop.Cancel(); listener?.Stop();
    }
}
