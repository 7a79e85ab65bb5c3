using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Text;
using Dradarex.Core;
using MimeKit;

namespace Dradarex.Tests;

public sealed class PaperServiceTests
{
    private static int FreePort()
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return port;
    }

    private static string Entry(string title, string published, params string[] authors) =>
        $"<entry><id>http://arxiv.org/abs/{published}</id><published>{published}T10:00:00Z</published><title>{title}</title>"
        + $"<summary>\n  摘要  {title}\n</summary>{string.Concat(authors.Select(a => $"<author><name>{a}</name></author>"))}"
        + $"<link href=\"https://arxiv.org/abs/{published}\" rel=\"alternate\" type=\"text/html\"/></entry>";

    [Fact]
    public async Task SearchAsksForTheNewestPapersOnTheTopics()
    {
        var prefix = $"http://127.0.0.1:{FreePort()}/";
        using var server = new HttpListener();
        server.Prefixes.Add(prefix);
        server.Start();
        var feed = "<?xml version=\"1.0\"?><feed xmlns=\"http://www.w3.org/2005/Atom\">"
                   + Entry("Old", "2026-11-01", "A") + Entry("Graph\n   Networks", "2026-12-10", "B", "C") + Entry("Middle", "2026-12-01", "D") + "</feed>";
        var queries = new List<string>();
        var serving = Task.Run(async () =>
        {
            foreach (var status in new[] { 200, 503 })
            {
                var context = await server.GetContextAsync();
                queries.Add(WebUtility.UrlDecode(context.Request.Url!.Query));
                context.Response.StatusCode = status;
                await context.Response.OutputStream.WriteAsync(Encoding.UTF8.GetBytes(feed));
                context.Response.Close();
            }
        });
        Environment.SetEnvironmentVariable("DRADAREX_ARXIV_URL", prefix + "api/query");
        try
        {
            using var http = new HttpClient();
            var settings = new PaperSettings { Topics = ["graph neural", "LLM"], MaxPapers = 2 };
            var papers = await new PaperService(http).SearchAsync(settings, CancellationToken.None);
            Assert.Equal(["Graph Networks", "Middle"], papers.Select(p => p.Title));
            Assert.Equal(("B, C", "摘要 Graph Networks", "https://arxiv.org/abs/2026-12-10"), (papers[0].Authors, papers[0].Summary, papers[0].Link));
            Assert.Contains("search_query=all:\"graph neural\" OR all:\"LLM\"", queries[0]);
            Assert.Contains("sortBy=submittedDate&sortOrder=descending", queries[0]);
            Assert.Contains("max_results=2", queries[0]);
            var failure = await Assert.ThrowsAsync<HttpRequestException>(() => new PaperService(http).SearchAsync(settings, CancellationToken.None));
            Assert.Equal(HttpStatusCode.ServiceUnavailable, failure.StatusCode);
            await serving;
        }
        finally { Environment.SetEnvironmentVariable("DRADAREX_ARXIV_URL", null); }
    }

    [Fact]
    public void DigestNumbersThePapers()
    {
        var digest = PaperService.BuildDigest([
            new Paper { Title = "甲", Authors = "A, B", Summary = "一", Link = "https://arxiv.org/abs/1", Published = new DateTimeOffset(2026, 12, 10, 0, 0, 0, TimeSpan.Zero) },
            new Paper { Title = "乙", Authors = "C", Summary = "二", Link = "https://arxiv.org/abs/2", Published = new DateTimeOffset(2026, 12, 9, 0, 0, 0, TimeSpan.Zero) }]);
        Assert.Equal("1. 甲\n作者：A, B\n日期：2026-12-10\n链接：https://arxiv.org/abs/1\n一\n\n2. 乙\n作者：C\n日期：2026-12-09\n链接：https://arxiv.org/abs/2\n二", digest);
        Assert.DoesNotContain("\n", PaperService.BuildDigest([]));
    }

    [Fact]
    public async Task DigestMailReachesAnSmtpServer()
    {
        var port = FreePort();
        // The Mailbox handler lays out a Maildir only in a folder that does not exist yet.
        var mailbox = Path.Combine(Directory.CreateTempSubdirectory().FullName, "mail");
        using var smtp = Process.Start(new ProcessStartInfo("/usr/bin/python3", ["-m", "aiosmtpd", "-n", "-l", $"127.0.0.1:{port}", "-c", "aiosmtpd.handlers.Mailbox", mailbox]))!;
        try
        {
            for (var i = 0; i < 100 && !await Accepts(port); i++) await Task.Delay(100);
            var settings = new PaperSettings { RecipientEmail = "me@example.com", SenderEmail = "digest@example.com", SmtpHost = "127.0.0.1", SmtpPort = port };
            await PaperService.SendAsync(settings, "", "1. 图神经网络\n作者：A", CancellationToken.None);
            var message = await MimeMessage.LoadAsync(Directory.GetFiles(Path.Combine(mailbox, "new")).Single());
            Assert.Equal("[论文简报] " + DateTime.Today.ToString("yyyy-MM-dd"), message.Subject);
            Assert.Equal("1. 图神经网络\n作者：A", message.TextBody!.ReplaceLineEndings("\n").TrimEnd());
            Assert.Equal("me@example.com", message.To.Mailboxes.Single().Address);
        }
        finally { smtp.Kill(); }
    }

    private static async Task<bool> Accepts(int port)
    {
        try { using var client = new TcpClient(); await client.ConnectAsync("127.0.0.1", port); return true; }
        catch (SocketException) { return false; }
    }

    [Fact]
    public async Task MailWithoutARecipientIsRefused()
    {
        var settings = new PaperSettings { SenderEmail = "digest@example.com", SmtpHost = "127.0.0.1" };
        var error = await Assert.ThrowsAsync<ArgumentException>(() => PaperService.SendAsync(settings, "", "x", CancellationToken.None));
        Assert.Equal("请填写收件邮箱。", error.Message);
    }
}
