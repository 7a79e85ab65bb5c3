// Stand-in for the arXiv query API, which these machines cannot reach. It serves GET /api/query on
// 127.0.0.1 from papers.json beside this file as an Atom feed: papers whose title or summary holds
// any quoted term of search_query (case-insensitive), newest first, at most max_results.
// Start: dotnet run stubs/arxiv/ArxivStub.cs -- PORT
#:property PublishAot=false
using System.Net;
using System.Runtime.CompilerServices;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Xml.Linq;

var port = args.Length > 0 ? int.Parse(args[0]) : 8765;
var papers = JsonSerializer.Deserialize<List<StubPaper>>(File.ReadAllText(Path.Combine(Folder(), "papers.json")),
    new JsonSerializerOptions(JsonSerializerDefaults.Web))!;
XNamespace atom = "http://www.w3.org/2005/Atom";
using var listener = new HttpListener();
listener.Prefixes.Add($"http://127.0.0.1:{port}/");
listener.Start();
Console.WriteLine($"arXiv stand-in: http://127.0.0.1:{port}/api/query");
while (true)
{
    var context = await listener.GetContextAsync();
    var (request, response) = (context.Request, context.Response);
    if (request.HttpMethod != "GET" || request.Url!.AbsolutePath != "/api/query")
    {
        response.StatusCode = 404;
        response.Close();
        continue;
    }
    // The all: prefix, AND, ANDNOT and unquoted terms are ignored here, and start, sortBy and
    // sortOrder are never read, unlike arXiv, which applies each of them.
    var terms = Regex.Matches(request.QueryString["search_query"] ?? "", "\"([^\"]+)\"").Select(m => m.Groups[1].Value).ToList();
    var max = int.TryParse(request.QueryString["max_results"], out var n) ? n : 10;
    var found = papers
        .Where(p => terms.Any(t => p.Title.Contains(t, StringComparison.OrdinalIgnoreCase) || p.Summary.Contains(t, StringComparison.OrdinalIgnoreCase)))
        .OrderByDescending(p => p.Published).Take(max);
    var feed = new XElement(atom + "feed", new XElement(atom + "title", "arXiv stand-in"),
        found.Select(p => new XElement(atom + "entry",
            new XElement(atom + "id", $"http://arxiv.org/abs/{p.Id}"),
            new XElement(atom + "published", p.Published.ToString("yyyy-MM-ddTHH:mm:ssZ")),
            new XElement(atom + "title", p.Title),
            new XElement(atom + "summary", p.Summary),
            p.Authors.Select(a => new XElement(atom + "author", new XElement(atom + "name", a))),
            new XElement(atom + "link", new XAttribute("href", $"https://arxiv.org/abs/{p.Id}"), new XAttribute("rel", "alternate"), new XAttribute("type", "text/html")))));
    var body = Encoding.UTF8.GetBytes(new XDocument(feed).ToString());
    response.ContentType = "application/atom+xml; charset=utf-8";
    await response.OutputStream.WriteAsync(body);
    response.Close();
}

static string Folder([CallerFilePath] string path = "") => Path.GetDirectoryName(path)!;

sealed record StubPaper(string Id, string Title, string Summary, List<string> Authors, DateTime Published);
