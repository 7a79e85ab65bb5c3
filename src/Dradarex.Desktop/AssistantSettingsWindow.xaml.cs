/*
 * Edits one address stored as trimmed text in a file inside the given folder. The static
 * ReadAddress lets App read the same file without opening the window.
 */
using System.Windows;

namespace Dradarex.Desktop;

public partial class AssistantSettingsWindow : Window
{
    readonly string settingsPath;

    public AssistantSettingsWindow(string directory)
    {
        settingsPath = AddressPath(directory);
        InitializeComponent();
        AssistantUrl.Text = ReadAddress(directory);
    }

    static string AddressPath(string directory) => Path.Combine(directory, "dradarex-assistant-url.txt");

    /// <summary>
    /// The saved address, or "" when none was saved; 出行 opens it through BrowserLauncher.OpenApp.
    /// </summary>
    public static string ReadAddress(string directory) =>
        File.Exists(AddressPath(directory)) ? File.ReadAllText(AddressPath(directory)).Trim() : "";

    void SaveAddress(object sender, RoutedEventArgs e)
    {
        // Any failure, such as an unwritable folder, is reported in the status text instead of
        // being thrown.
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(settingsPath)!);
            File.WriteAllText(settingsPath, AssistantUrl.Text.Trim());
            Status.Text = "助手地址已保存，可从菜单“出行”打开。";
        }
        catch (Exception error) { Status.Text = "保存失败：" + error.Message; }
    }
}
