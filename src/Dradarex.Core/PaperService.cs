/*
 * Queries the arXiv API for the newest papers on the configured topics and turns the Atom feed
 * into Paper objects. BuildDigest formats them as a numbered plain-text digest, and SendAsync
 * mails that over SMTP with MailKit. The three steps are separate, so a caller fetches, formats
 * and then sends; only SearchAsync uses the injected HttpClient.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Xml.Linq;
using MailKit.Net.Smtp;
using MailKit.Security;
using MimeKit;

namespace Dradarex.Core;

/// <summary>从 arXiv 检索最新论文，生成简报并发邮件。</summary>
public sealed class PaperService(HttpClient http)
{
    private static readonly XNamespace Atom = "http://www.w3.org/2005/Atom";

    public async Task<List<Paper>> SearchAsync(PaperSettings settings, CancellationToken token)
    {
        // A non-empty DRADAREX_ARXIV_URL environment variable replaces the endpoint with any
        // server that speaks the same query API.
        var address = Environment.GetEnvironmentVariable("DRADAREX_ARXIV_URL") is { Length: > 0 } custom
            ? custom : "https://export.arxiv.org/api/query";
        // Each topic becomes a quoted all: phrase joined by OR, so ["graph", "gnn"] gives
        // all:"graph" OR all:"gnn"; with no topics the query is empty.
        var query = string.Join(" OR ", settings.Topics.Select(t => $"all:\"{t}\""));
        var url = $"{address}?search_query={Uri.EscapeDataString(query)}&sortBy=submittedDate&sortOrder=descending&start=0&max_results={settings.MaxPapers}";
        using var response = await http.GetAsync(url, token);
        if (!response.IsSuccessStatusCode)
            throw new HttpRequestException($"arXiv 返回 {(int)response.StatusCode} {response.ReasonPhrase}", null, response.StatusCode);
        var feed = XDocument.Parse(await response.Content.ReadAsStringAsync(token));
        // Entries are sorted again by published time and cut to MaxPapers, so the result stays
        // newest first whatever order the server returns. Without a rel="alternate" link, the
        // entry id serves as the link, and a missing published element gives
        // default(DateTimeOffset).
        return feed.Root!.Elements(Atom + "entry").Select(entry => new Paper
        {
            Title = Collapse(entry.Element(Atom + "title")?.Value),
            Authors = string.Join(", ", entry.Elements(Atom + "author").Select(a => Collapse(a.Element(Atom + "name")?.Value))),
            Summary = Collapse(entry.Element(Atom + "summary")?.Value),
            Link = entry.Elements(Atom + "link").FirstOrDefault(l => (string?)l.Attribute("rel") == "alternate")?.Attribute("href")?.Value
                   ?? Collapse(entry.Element(Atom + "id")?.Value),
            Published = (DateTimeOffset?)entry.Element(Atom + "published") ?? default
        }).OrderByDescending(p => p.Published).Take(settings.MaxPapers).ToList();
    }

    /// <summary>
    /// An empty list gives a fixed no-papers sentence; otherwise entries are numbered from 1 and
    /// separated by blank lines.
    /// </summary>
    public static string BuildDigest(IReadOnlyList<Paper> papers) => papers.Count == 0
        ? "没有找到这些研究方向的新论文。"
        : string.Join("\n\n", papers.Select((p, i) =>
            $"{i + 1}. {p.Title}\n作者：{p.Authors}\n日期：{p.Published:yyyy-MM-dd}\n链接：{p.Link}\n{p.Summary}"));

    public static async Task SendAsync(PaperSettings settings, string password, string body, CancellationToken token)
    {
        if (string.IsNullOrWhiteSpace(settings.RecipientEmail)) throw new ArgumentException("请填写收件邮箱。");
        if (string.IsNullOrWhiteSpace(settings.SenderEmail)) throw new ArgumentException("请填写发件邮箱。");
        if (string.IsNullOrWhiteSpace(settings.SmtpHost)) throw new ArgumentException("请填写 SMTP 服务器。");
        var message = new MimeMessage { Subject = settings.EmailSubjectPrefix + DateTime.Today.ToString("yyyy-MM-dd"), Body = new TextPart("plain") { Text = body } };
        message.From.Add(MailboxAddress.Parse(settings.SenderEmail));
        message.To.Add(MailboxAddress.Parse(settings.RecipientEmail));
        using var client = new SmtpClient();
        await client.ConnectAsync(settings.SmtpHost, settings.SmtpPort, SecureSocketOptions.Auto, token);
        // Authentication is skipped when no username is set. The password typed in the window
        // wins, then the environment variable named by SmtpPasswordEnv, then an empty string.
        if (settings.SmtpUsername.Length > 0)
            await client.AuthenticateAsync(settings.SmtpUsername,
                password.Length > 0 ? password : Environment.GetEnvironmentVariable(settings.SmtpPasswordEnv) ?? "", token);
        await client.SendAsync(message, token);
        await client.DisconnectAsync(true, token);
    }

    private static string Collapse(string? text) => Regex.Replace(text ?? "", @"\s+", " ").Trim();
}
