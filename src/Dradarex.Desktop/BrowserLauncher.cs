/*
 * Opens an address in a browser by trying a requested browser or, in Automatic mode, Edge then
 * Chrome, and finally the system shell. Executable lookup and process start are injectable
 * delegates. By default, lookup checks the registry App Paths keys and then the standard install
 * folders. Open is the core routine: OpenExtensions gives it a browser-specific extensions page,
 * and OpenApp tries an app-mode window before falling back to Open. A launch failure of one of the
 * three caught exception types moves on to the next candidate, and Open throws
 * InvalidOperationException once every candidate has failed.
 */
using System.Diagnostics;

namespace Dradarex.Desktop;

public sealed class BrowserLauncher(Func<SchoolBrowser, string?>? find = null, Action<ProcessStartInfo>? start = null)
{
    /// <summary>
    /// A supplied delegate replaces the default lookup. A stub can return a fixed path, or null to
    /// mark a browser as absent.
    /// </summary>
    private readonly Func<SchoolBrowser, string?> find = find ?? FindExecutable;
    /// <summary>
    /// The started process handle is disposed at once; a null return from Process.Start counts as a
    /// failed launch so the caller moves on, except through the shell, which may hand the address to
    /// a browser that is already running and return no process.
    /// </summary>
    private readonly Action<ProcessStartInfo> start = start ?? (info => { using var process = Process.Start(info); if (process is null && !info.UseShellExecute) throw new InvalidOperationException("浏览器未启动。"); });

    /// <summary>
    /// Returns the browser that actually launched. Automatic comes back only when the shell
    /// fallback succeeded.
    /// </summary>
    public SchoolBrowser Open(string address, SchoolBrowser browser)
    {
        // For example, Automatic gives the candidates [Edge, Chrome], while Chrome gives [Chrome]
        // only.
        var candidates = browser == SchoolBrowser.Automatic
            ? new[] { SchoolBrowser.Edge, SchoolBrowser.Chrome }
            : new[] { browser };
        foreach (var candidate in candidates)
        {
            var executable = find(candidate);
            // A browser that cannot be found is skipped rather than treated as an error.
            if (executable is null) continue;
            var info = new ProcessStartInfo(executable) { UseShellExecute = false };
            // ArgumentList passes the address as a single argument, so spaces or quotes in it are
            // not split.
            info.ArgumentList.Add(address);
            try
            {
                // Exceptions other than Win32Exception, InvalidOperationException or IOException
                // escape Open instead of moving on to the next candidate.
                start(info);
                return candidate;
            }
            catch (Exception exception) when (exception is System.ComponentModel.Win32Exception or InvalidOperationException or IOException)
            {
                // Try the next installed browser before falling back to the system shell.
            }
        }
        // An explicitly chosen browser that fails is never redirected to the shell's default
        // handler.
        if (browser == SchoolBrowser.Automatic)
        {
            try
            {
                // With UseShellExecute the address itself is the file name, so the OS handler for
                // its scheme opens it.
                start(new ProcessStartInfo(address) { UseShellExecute = true });
                return SchoolBrowser.Automatic;
            }
            catch (Exception exception) when (exception is System.ComponentModel.Win32Exception or InvalidOperationException or IOException)
            {
            }
        }
        throw new InvalidOperationException(browser == SchoolBrowser.Automatic
            ? "无法启动浏览器。请安装或选择 Chrome / Edge，或点“复制连接地址”后粘贴到已安装配套扩展的浏览器。"
            : $"未能启动 {browser}。请确认已安装该浏览器，或改选另一个浏览器。也可以复制连接地址手动打开。");
    }

    /// <summary>
    /// In Automatic mode each browser is opened by name, so the extensions page never goes through
    /// the shell fallback. An InvalidOperationException means that browser could not start, and the
    /// next one is tried.
    /// </summary>
    public SchoolBrowser OpenExtensions(SchoolBrowser browser)
    {
        if (browser == SchoolBrowser.Automatic)
        {
            foreach (var candidate in new[] { SchoolBrowser.Edge, SchoolBrowser.Chrome })
            {
                try { return Open(candidate == SchoolBrowser.Edge ? "edge://extensions/" : "chrome://extensions/", candidate); }
                catch (InvalidOperationException) { }
            }
            throw new InvalidOperationException("请在 Chrome 地址栏输入 chrome://extensions，或在 Edge 输入 edge://extensions。开启开发者模式后加载配套扩展文件夹。");
        }
        return Open(browser == SchoolBrowser.Edge ? "edge://extensions/" : "chrome://extensions/", browser);
    }

    public void OpenApp(string address)
    {
        if (!(Uri.TryCreate(address, UriKind.Absolute, out var uri)
            && ((uri.Scheme == "http" && uri.Host == "127.0.0.1")
                || (uri.Scheme == "https" && uri.IsDefaultPort && string.IsNullOrEmpty(uri.UserInfo) &&
                    new[] { "navi.example", "outside.example", "paper.example" }.Contains(uri.Host)))))
            throw new ArgumentException("助手地址无效。");
        foreach (var candidate in new[] { SchoolBrowser.Edge, SchoolBrowser.Chrome })
        {
            var executable = find(candidate);
            if (executable is null) continue;
            var info = new ProcessStartInfo(executable) { UseShellExecute = false };
            info.ArgumentList.Add("--app=" + address);
            try { start(info); return; }
            catch (Exception exception) when (exception is System.ComponentModel.Win32Exception or InvalidOperationException or IOException) { }
        }
        // If neither app-mode launch works, Open retries both browsers normally and then the
        // shell, and throws if those also fail.
        Open(address, SchoolBrowser.Automatic);
    }

    private static string? FindExecutable(SchoolBrowser browser)
    {
        var executable = browser == SchoolBrowser.Edge ? "msedge.exe" : "chrome.exe";
        var bundle = browser == SchoolBrowser.Edge
            ? @"Microsoft\Edge\Application\msedge.exe"
            : @"Google\Chrome\Application\chrome.exe";

        foreach (var hive in new[] { Microsoft.Win32.Registry.CurrentUser, Microsoft.Win32.Registry.LocalMachine })
        {
            try
            {
                // The key's default value holds the executable path, which may be quoted. A
                // missing key yields null and falls through to the next hive.
                using var key = hive.OpenSubKey(@"SOFTWARE\Microsoft\Windows\CurrentVersion\App Paths\" + executable);
                if (key?.GetValue(null) is string value && File.Exists(value.Trim('"'))) return value.Trim('"');
            }
            catch (System.Security.SecurityException) { }
        }
        // Order: 32-bit Program Files, Program Files, then per-user local app data.
        foreach (var folder in new[] {
            Environment.SpecialFolder.ProgramFilesX86,
            Environment.SpecialFolder.ProgramFiles,
            Environment.SpecialFolder.LocalApplicationData })
        {
            var candidate = Path.Combine(Environment.GetFolderPath(folder), bundle);
            if (File.Exists(candidate)) return candidate;
        }
        // Null tells callers that this browser is not installed.
        return null;
    }
}
