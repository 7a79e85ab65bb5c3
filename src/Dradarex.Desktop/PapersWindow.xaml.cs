/*
 * Edits the paper-digest settings, runs a paper search through PaperService, previews the
 * resulting digest and emails it. Every action first passes the form through ReadSettings, which
 * throws ArgumentException on bad input; each handler catches it and shows the message in Status.
 * The results list and the busy flag together decide which buttons are enabled. The shared
 * HttpClient and the lifetime token belong to the window: closing it cancels any search or send
 * still running and disposes the client.
 */
using System.Net.Http;
using System.Windows;
using Dradarex.Core;

namespace Dradarex.Desktop;

public partial class PapersWindow : Window
{
    /// <summary>
    /// One client is reused for every search. When the 45-second timeout expires, HttpClient throws
    /// a TaskCanceledException, so the search handler reports it as cancelled-or-timed-out.
    /// </summary>
    readonly HttpClient http = new() { Timeout = TimeSpan.FromSeconds(45) };
    /// <summary>
    /// Cancelled in the Closed handler, which stops any pending search or send once the window is
    /// gone.
    /// </summary>
    readonly CancellationTokenSource lifetime = new();
    readonly Action<PaperSettings> save;
    /// <summary>
    /// Kept so that values with no field on the form, the password environment name and the subject
    /// prefix, are carried over unchanged when settings are saved.
    /// </summary>
    readonly PaperSettings original;
    List<Paper> results = [];
    /// <summary>
    /// Guards against re-entry, because the async void handlers can be clicked again while an await
    /// is still pending.
    /// </summary>
    bool busy;

    public PapersWindow(PaperSettings settings, Action<PaperSettings> save)
    {
        InitializeComponent();
        this.save = save;
        original = settings;
        Topics.Text = string.Join(Environment.NewLine, settings.Topics);
        Count.Text = settings.MaxPapers.ToString();
        Recipient.Text = settings.RecipientEmail;
        Sender.Text = settings.SenderEmail;
        Host.Text = settings.SmtpHost;
        Port.Text = settings.SmtpPort.ToString();
        Username.Text = settings.SmtpUsername;
        // The token is cancelled before the client is disposed, so awaiting work sees a
        // cancellation rather than a disposed client. The password box is also wiped when the
        // window closes.
        Closed += delegate
        {
            lifetime.Cancel();
            http.Dispose();
            Password.Clear();
        };
    }

    PaperSettings ReadSettings()
    {
        // Accepts a paper count of 1 to 50 and a port of 1 to 65535. For example, a count of "0"
        // or "abc" throws here, and the caller shows the message in Status.
        if (!int.TryParse(Count.Text, out var count) || count is < 1 or > 50) throw new ArgumentException("论文数量应为 1 到 50。");
        if (!int.TryParse(Port.Text, out var port) || port is < 1 or > 65535) throw new ArgumentException("SMTP 端口不正确。");
        // Splits on line breaks and on both ASCII and full-width commas, then trims each entry and
        // drops empty ones. For example, "a, b\r\n\nc" becomes [a, b, c].
        var terms = Topics.Text.Split(['\n', '\r', ',', '，'], StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries).ToList();
        if (terms.Count == 0) throw new ArgumentException("请填写研究方向。");
        return new PaperSettings
        {
            Topics = terms,
            MaxPapers = count,
            RecipientEmail = Recipient.Text.Trim(),
            SenderEmail = Sender.Text.Trim(),
            SmtpHost = Host.Text.Trim(),
            SmtpPort = port,
            SmtpUsername = Username.Text.Trim(),
            SmtpPasswordEnv = original.SmtpPasswordEnv,
            EmailSubjectPrefix = original.EmailSubjectPrefix
        };
    }

    void SaveSettings(object sender, RoutedEventArgs e)
    {
        try
        {
            save(ReadSettings());
            Status.Text = "设置已保存";
        }
        catch (Exception error)
        {
            Status.Text = "保存失败：" + error.Message;
        }
    }

    void SetBusy(bool value)
    {
        busy = value;
        SearchButton.IsEnabled = !busy;
        // Send is only possible when nothing is running and a search has produced papers.
        SendButton.IsEnabled = !busy && results.Count > 0;
        SettingsPanel.IsEnabled = !busy;
    }

    async void SearchPapers(object sender, RoutedEventArgs e)
    {
        if (busy) return;
        try
        {
            var settings = ReadSettings();
            SetBusy(true);
            Status.Text = "正在检索最新论文…";
            // The list is cleared before the await. If the search throws, results stays empty, and
            // SetBusy(false) in the finally block keeps Send disabled.
            results = [];
            results = await new PaperService(http).SearchAsync(settings, lifetime.Token);
            // The email body is later taken from Preview.Text, not rebuilt from results.
            Preview.Text = PaperService.BuildDigest(results);
            Status.Text = $"找到 {results.Count} 篇论文";
        }
        catch (OperationCanceledException) { Status.Text = "检索已取消或超时"; }
        catch (Exception error) { Status.Text = "检索失败：" + error.Message; }
        finally { SetBusy(false); }
    }

    async void SendEmail(object sender, RoutedEventArgs e)
    {
        if (busy || results.Count == 0) return;
        try
        {
            var settings = ReadSettings();
            // Answering No returns inside the try block. The finally block still calls
            // SetBusy(false), which is harmless because busy was never set.
            if (MessageBox.Show(this, $"将当前 {results.Count} 篇论文的简报发送给 {settings.RecipientEmail}？", "发送论文简报", MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes) return;
            SetBusy(true);
            Status.Text = "正在发送…";
            await PaperService.SendAsync(settings, Password.Password, Preview.Text, lifetime.Token);
            Status.Text = "邮件已发送";
            // The password is cleared only after a successful send, so a failed attempt keeps it
            // for a retry.
            Password.Clear();
        }
        catch (OperationCanceledException) { Status.Text = "发送已取消"; }
        catch (Exception error) { Status.Text = "发送失败：" + error.Message; }
        finally { SetBusy(false); }
    }
}
