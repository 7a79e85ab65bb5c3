/*
 * Serves one request per accepted loopback connection. Serve reads the head up to a blank line and
 * routes /connect, /session and /timetable. It checks the Authorization header for the last two
 * and hands a POSTed body to the receiveTimetable callback. Handle disposes the client whatever
 * happens, and any other exception, including the head and Content-Length errors, is answered with
 * 500.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace Dradarex.Core;

/// <summary>One HTTP/1.1 request per connection on the loopback listener.</summary>
public sealed partial class TimetableBridge
{
    private const int MaxHead = 16_384;
    private static readonly TimeSpan IdleTimeout = TimeSpan.FromSeconds(5);

    private async Task Handle(TcpClient client)
    {
        using var _ = client;
        var stream = client.GetStream();
        try { await Serve(stream); }
        // A client that stays silent, or a bridge that stops, is dropped without a reply.
        catch (OperationCanceledException) { }
        catch (Exception e) { await TryError(stream, 500, e.Message); }
    }

    private async Task Serve(NetworkStream stream)
    {
        // Linked to stop, so a bridge shutdown ends a pending read just as the idle timer does.
        // CancelAfter restarts the timer before each read, giving every byte up to 5 seconds
        // rather than the whole request.
        using var idle = CancellationTokenSource.CreateLinkedTokenSource(stop.Token);
        var input = new BufferedStream(stream);
        var head = new List<byte>();
        var one = new byte[1];
        // The head is read one byte at a time until it ends in CRLFCRLF. Body bytes the
        // BufferedStream has already pulled in stay in its buffer, which is why the body is also
        // read through input.
        while (head.Count < 4 || head[^4] != '\r' || head[^3] != '\n' || head[^2] != '\r' || head[^1] != '\n')
        {
            if (head.Count > MaxHead) throw new InvalidDataException("请求头过长。");
            idle.CancelAfter(IdleTimeout);
            if (await input.ReadAsync(one, idle.Token) == 0) return;
            head.Add(one[0]);
        }
        var lines = Encoding.ASCII.GetString(head.ToArray()).Split("\r\n");
        var request = lines[0].Split(' ');
        if (request.Length != 3) throw new InvalidDataException("请求行无效。");
        var (method, path) = (request[0], request[1].Split('?')[0]);
        var headers = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        foreach (var line in lines[1..])
            if (line.IndexOf(':') is var colon and > 0) headers[line[..colon].Trim()] = line[(colon + 1)..].Trim();

        // An unknown path gets 404 before the method is checked, and /connect needs no token.
        var expected = path switch { "/connect" or "/session" => "GET", "/timetable" => "POST", _ => null };
        if (expected == null) { await Respond(stream, 404, new { error = "未找到。" }, stop.Token); return; }
        if (method != expected) { await Respond(stream, 405, new { error = "不支持该请求方法。" }, stop.Token); return; }
        if (path == "/connect") { await RespondHtml(stream, ConnectPage, stop.Token); return; }
        if (!Authorized(headers.GetValueOrDefault("Authorization")))
        {
            await Respond(stream, 401, new { error = "连接令牌无效，请从挂挂重新打开连接页。" }, stop.Token);
            return;
        }
        if (path == "/session")
        {
            var term = termReader == null ? null : await termReader();
            await Respond(stream, 200, new { Version = BrowserExtensionVersion, SchoolUrl = schoolUrl, Term = term }, stop.Token);
            return;
        }

        var length = 0L;
        // Without a Content-Length header the body has length 0 and is passed on as an empty
        // string.
        if (headers.TryGetValue("Content-Length", out var value) && (!long.TryParse(value, out length) || length < 0))
            throw new InvalidDataException("Content-Length 无效。");
        if (length > MaxBody) { await Respond(stream, 413, new { error = "课表数据超过 2 MB。" }, stop.Token); return; }
        var body = new byte[length];
        idle.CancelAfter(IdleTimeout);
        // A body shorter than Content-Length ends in an EndOfStreamException, which Handle answers
        // with 500.
        await input.ReadExactlyAsync(body, idle.Token);
        // Callback errors map to 409 when an import preview is already waiting and to 400 for bad
        // data; anything else reaches Handle.
        try { await receiveTimetable(Encoding.UTF8.GetString(body)); }
        catch (ImportPreviewBusyException e) { await Respond(stream, 409, new { error = e.Message }, stop.Token); return; }
        catch (Exception e) when (e is InvalidDataException or FormatException)
        {
            await Respond(stream, 400, new { error = e.Message }, stop.Token);
            return;
        }
        await Respond(stream, 200, new { ok = true }, stop.Token);
    }
}
