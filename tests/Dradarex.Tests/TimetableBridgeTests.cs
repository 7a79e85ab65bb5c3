using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using Dradarex.Core;

namespace Dradarex.Tests;

public sealed class TimetableBridgeTests
{
    private const string School = "https://jw.example.edu.cn/student";

    private static async Task<(int Code, string Body)> Send(TimetableBridge bridge, string method, string path, string? token = null, string body = "", string? length = null)
    {
        using var client = new TcpClient();
        await client.ConnectAsync("127.0.0.1", bridge.Port);
        var stream = client.GetStream();
        var bytes = Encoding.UTF8.GetBytes(body);
        var head = $"{method} {path} HTTP/1.1\r\nHost: 127.0.0.1\r\n" + (token is null ? "" : $"Authorization: Bearer {token}\r\n")
                   + $"Content-Length: {length ?? bytes.Length.ToString()}\r\n\r\n";
        await stream.WriteAsync(Encoding.ASCII.GetBytes(head));
        if (length is null) await stream.WriteAsync(bytes);
        var reply = await new StreamReader(stream, Encoding.UTF8).ReadToEndAsync();
        var split = reply.IndexOf("\r\n\r\n", StringComparison.Ordinal);
        return (int.Parse(reply.Split(' ')[1]), reply[(split + 4)..]);
    }

    [Fact]
    public async Task ConnectLinkServesThePageWithTheExtensionVersion()
    {
        using var bridge = new TimetableBridge(_ => Task.CompletedTask, 0);
        var link = bridge.Connect(School);
        Assert.Equal($"http://127.0.0.1:{bridge.Port}/connect#token={bridge.Token}", link);
        Assert.NotEqual(0, bridge.Port);
        var (code, page) = await Send(bridge, "GET", "/connect");
        Assert.Equal(200, code);
        Assert.Contains("v1.0.0", page);
        Assert.Equal("1.0.0", TimetableBridge.BrowserExtensionVersion);
    }

    [Fact]
    public async Task TimetableReachesReceiveOnlyWithTheToken()
    {
        var received = new List<string>();
        using var bridge = new TimetableBridge(text => { received.Add(text); return Task.CompletedTask; }, 0);
        bridge.Connect(School);
        Assert.Equal(401, (await Send(bridge, "POST", "/timetable", body: "课程,星期,时间")).Code);
        Assert.Equal(401, (await Send(bridge, "POST", "/timetable", new string('0', 64), "课程,星期,时间")).Code);
        Assert.Empty(received);
        Assert.Equal(200, (await Send(bridge, "POST", "/timetable", bridge.Token, "课程,星期,时间\n数学,1,08:00-09:00")).Code);
        Assert.Equal("课程,星期,时间\n数学,1,08:00-09:00", Assert.Single(received));
    }

    [Fact]
    public async Task ReceiveFailuresBecomeClientErrors()
    {
        Exception failure = new ImportPreviewBusyException();
        using var bridge = new TimetableBridge(_ => throw failure, 0);
        bridge.Connect(School);
        var (code, body) = await Send(bridge, "POST", "/timetable", bridge.Token, "x");
        Assert.Equal(409, code);
        Assert.Equal(failure.Message, JsonDocument.Parse(body).RootElement.GetProperty("error").GetString());
        failure = new InvalidDataException("第 2 行：缺少课程名称。");
        Assert.Equal((400, "第 2 行：缺少课程名称。"), await ErrorOf(bridge));
        failure = new InvalidOperationException("坏了");
        Assert.Equal((500, "坏了"), await ErrorOf(bridge));
    }

    private static async Task<(int, string?)> ErrorOf(TimetableBridge bridge)
    {
        var (code, body) = await Send(bridge, "POST", "/timetable", bridge.Token, "x");
        return (code, JsonDocument.Parse(body).RootElement.GetProperty("error").GetString());
    }

    [Fact]
    public async Task SessionReportsTheSchoolAndTheTerm()
    {
        using var bridge = new TimetableBridge(_ => Task.CompletedTask, 0, () => Task.FromResult(new TimetableTerm("2026-09-07", 18, true)));
        bridge.Connect(School);
        Assert.Equal(401, (await Send(bridge, "GET", "/session")).Code);
        var (code, body) = await Send(bridge, "GET", "/session", bridge.Token);
        Assert.Equal(200, code);
        var json = JsonDocument.Parse(body).RootElement;
        Assert.Equal(("1.0.0", School), (json.GetProperty("version").GetString(), json.GetProperty("schoolUrl").GetString()));
        Assert.Equal(("2026-09-07", 18, true), (json.GetProperty("term").GetProperty("semesterStart").GetString(),
            json.GetProperty("term").GetProperty("totalWeeks").GetInt32(), json.GetProperty("term").GetProperty("configured").GetBoolean()));
    }

    [Fact]
    public async Task UnknownPathsMethodsAndOversizedBodiesAreRefused()
    {
        var called = false;
        using var bridge = new TimetableBridge(_ => { called = true; return Task.CompletedTask; }, 0);
        bridge.Connect(School);
        Assert.Equal(404, (await Send(bridge, "GET", "/other", bridge.Token)).Code);
        Assert.Equal(405, (await Send(bridge, "GET", "/timetable", bridge.Token)).Code);
        Assert.Equal(405, (await Send(bridge, "POST", "/connect")).Code);
        Assert.Equal(413, (await Send(bridge, "POST", "/timetable", bridge.Token, length: "2097153")).Code);
        Assert.False(called);
    }

    [Theory]
    [InlineData("http://127.0.0.1:17643/connect")]
    [InlineData("http://localhost/")]
    [InlineData("ftp://jw.example.edu.cn/")]
    [InlineData("https://user:pass@jw.example.edu.cn/")]
    [InlineData("jw.example.edu.cn")]
    public void SchoolAddressesOutsideTheRuleAreRefused(string url)
    {
        Assert.Throws<InvalidDataException>(() => TimetableBridge.ValidateSchoolUrl(url));
        Assert.Equal("https://jw.example.edu.cn/", TimetableBridge.ValidateSchoolUrl(" https://jw.example.edu.cn "));
    }
}
