using System.ComponentModel;
using System.Diagnostics;
using Dradarex.Desktop;

namespace Dradarex.Tests;

public sealed class BrowserLauncherTests
{
    private readonly List<string> started = [];

    /// <summary>Both browsers are "installed"; those in failing refuse to start.</summary>
    private BrowserLauncher Launcher(params string[] failing) => new(
        browser => browser + ".exe",
        info =>
        {
            var what = info.UseShellExecute ? "shell " + info.FileName : info.FileName + " " + string.Join(' ', info.ArgumentList);
            started.Add(what);
            if (failing.Any(what.StartsWith)) throw new Win32Exception("not found");
        });

    [Fact]
    public void AutomaticTriesEdgeThenChromeThenTheShell()
    {
        const string link = "http://127.0.0.1:17643/connect#token=ab";
        Assert.Equal(SchoolBrowser.Edge, Launcher().Open(link, SchoolBrowser.Automatic));
        Assert.Equal(SchoolBrowser.Chrome, Launcher("Edge").Open(link, SchoolBrowser.Automatic));
        Assert.Equal(SchoolBrowser.Automatic, Launcher("Edge", "Chrome").Open(link, SchoolBrowser.Automatic));
        Assert.Equal([$"Edge.exe {link}", $"Edge.exe {link}", $"Chrome.exe {link}", $"Edge.exe {link}", $"Chrome.exe {link}", $"shell {link}"], started);
        Assert.Throws<InvalidOperationException>(() => Launcher("Edge", "Chrome", "shell").Open(link, SchoolBrowser.Automatic));
    }

    [Fact]
    public void AnExplicitBrowserThatFailsThrows()
    {
        var error = Assert.Throws<InvalidOperationException>(() => Launcher("Chrome").Open("https://jw.example.edu.cn/", SchoolBrowser.Chrome));
        Assert.Contains("Chrome", error.Message);
        Assert.Equal(["Chrome.exe https://jw.example.edu.cn/"], started);
        Assert.Throws<InvalidOperationException>(() => new BrowserLauncher(_ => null, _ => started.Add("started")).Open("https://jw.example.edu.cn/", SchoolBrowser.Edge));
        Assert.Single(started);
    }

    [Theory]
    [InlineData("http://localhost:8080/")]
    [InlineData("https://navi.example:8443/")]
    [InlineData("https://user@navi.example/")]
    [InlineData("http://navi.example/")]
    [InlineData("https://other.example/")]
    [InlineData("navi.example")]
    public void OpenAppRefusesAddressesOutsideItsRule(string address)
    {
        Assert.Throws<ArgumentException>(() => Launcher().OpenApp(address));
        Assert.Empty(started);
        Launcher("Edge").OpenApp("https://navi.example/route");
        Assert.Equal(["Edge.exe --app=https://navi.example/route", "Chrome.exe --app=https://navi.example/route"], started);
    }
}
