/*
 * Lets the user enter a school URL and pick a browser, then opens or copies the connection page
 * returned by the connect callback, and helps install the companion browser extension. The URL and
 * browser choice are saved as two text files in the given directory and reloaded when the window
 * is constructed. Every handler catches exceptions and shows them through Report: green for
 * success, red for errors.
 */
using System.IO;
using System.Windows;
using Dradarex.Core;

namespace Dradarex.Desktop;

public partial class SchoolImportWindow : Window
{
    readonly string settingsPath;
    readonly string browserPath;
    readonly string extensionDirectory;
    /// <summary>
    /// Takes the validated school URL and returns the page address that is then opened or copied.
    /// </summary>
    readonly Func<string, string> connect;
    readonly BrowserLauncher launcher;
    /// <summary>
    /// Relies on combo item order matching SchoolBrowser values: Automatic, Chrome, Edge.
    /// </summary>
    SchoolBrowser SelectedBrowser => (SchoolBrowser)BrowserChoice.SelectedIndex;

    public SchoolImportWindow(string directory, Func<string, string> connect, BrowserLauncher? launcher = null, string? extensionDirectory = null)
    {
        this.connect = connect;
        // Null delegates keep the launcher's own browser lookup and Process.Start.
        this.launcher = launcher ?? new(null, null);
        settingsPath = Path.Combine(directory, "dradarex-school-url.txt");
        browserPath = Path.Combine(directory, "dradarex-school-browser.txt");
        // By default, the extension is looked for in a browser-extension folder one level above
        // the application's base directory.
        this.extensionDirectory = extensionDirectory ?? Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "..", "browser-extension"));
        InitializeComponent();
        ExtensionPath.Text = this.extensionDirectory;
        if (File.Exists(settingsPath)) SchoolUrl.Text = File.ReadAllText(settingsPath);
        // Enum.TryParse also accepts numeric text, so IsDefined rejects out-of-range values. When
        // either check fails, the combo box keeps its default selection.
        if (File.Exists(browserPath) && Enum.TryParse(File.ReadAllText(browserPath), out SchoolBrowser stored) && Enum.IsDefined(stored)) BrowserChoice.SelectedIndex = (int)stored;
    }

    void SaveBrowser()
    {
        Directory.CreateDirectory(Path.GetDirectoryName(browserPath)!);
        File.WriteAllText(browserPath, SelectedBrowser.ToString());
    }

    string Connect()
    {
        // Validation and the connect call come before any writes, so a URL that fails is never
        // saved.
        var schoolUrl = TimetableBridge.ValidateSchoolUrl(SchoolUrl.Text);
        var page = connect(schoolUrl);
        Directory.CreateDirectory(Path.GetDirectoryName(settingsPath)!);
        File.WriteAllText(settingsPath, schoolUrl);
        SaveBrowser();
        return page;
    }

    void Report(string text, bool success = false)
    {
        Status.Foreground = success ? System.Windows.Media.Brushes.SeaGreen : System.Windows.Media.Brushes.IndianRed;
        Status.Text = text;
    }

    void OpenSchool(object sender, RoutedEventArgs e)
    {
        try
        {
            var browser = launcher.Open(Connect(), SelectedBrowser);
            // The launcher returns the browser it actually used. Automatic is shown as the default
            // browser.
            Report("已在" + (browser == SchoolBrowser.Automatic ? "默认浏览器" : browser.ToString()) + "打开连接页。若还没有扩展，点“安装配套扩展”；安装后刷新连接页，再登录教务系统。", true);
        }
        catch (Exception error) { Report(error.Message); }
    }

    void CopyConnection(object sender, RoutedEventArgs e)
    {
        try
        {
            System.Windows.Clipboard.SetText(Connect());
            Report("连接地址已复制。在安装了配套扩展的 Chrome / Edge 地址栏粘贴并打开；请保持挂挂运行。", true);
        }
        catch (Exception error) { Report(error.Message); }
    }

    void OpenHelp(object sender, RoutedEventArgs e)
    {
        InstallationHelp.Visibility = InstallationHelp.Visibility == Visibility.Visible ? Visibility.Collapsed : Visibility.Visible;
        // Warns only when opening the help panel while manifest.json is absent from the extension
        // folder.
        if (InstallationHelp.Visibility == Visibility.Visible && !File.Exists(Path.Combine(extensionDirectory, "manifest.json")))
            Report("没有找到配套扩展。请完整解压新版 ZIP，保留 app 与 browser-extension 在同一层目录。下方显示的是当前查找位置。");
    }

    void OpenExtensions(object sender, RoutedEventArgs e)
    {
        try
        {
            // The browser choice is saved even if opening the extensions page then fails.
            SaveBrowser();
            var opened = launcher.OpenExtensions(SelectedBrowser);
            Report($"已打开 {opened} 扩展管理页。开启开发者模式，点击“加载解压缩的扩展”并选择下方文件夹。", true);
        }
        catch (Exception error) { Report(error.Message); }
    }

    void CopyExtensionPath(object sender, RoutedEventArgs e)
    {
        try
        {
            System.Windows.Clipboard.SetText(extensionDirectory);
            Report("扩展文件夹路径已复制，可粘贴到浏览器加载扩展的文件夹选择框。", true);
        }
        catch (Exception error) { Report(error.Message); }
    }

    void OpenExtensionFolder(object sender, RoutedEventArgs e)
    {
        try
        {
            if (!File.Exists(Path.Combine(extensionDirectory, "manifest.json"))) throw new FileNotFoundException("未找到扩展，请先完整解压新版 ZIP。");
            var explorer = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Windows), "explorer.exe");
            // With shell execution off, ArgumentList passes the folder as a single argument, so a
            // path containing spaces reaches explorer intact.
            var startInfo = new System.Diagnostics.ProcessStartInfo(explorer) { UseShellExecute = false };
            startInfo.ArgumentList.Add(extensionDirectory);
            // Only the process handle is disposed; Explorer keeps running.
            using var _ = System.Diagnostics.Process.Start(startInfo);
            Report("已打开配套扩展文件夹。请从浏览器扩展管理页加载整个文件夹。", true);
        }
        catch (Exception error) { Report(error.Message); }
    }
}
