/*
 * Serializable digest settings saved by DataStore. MaxPapers sets both the requested max_results
 * and the local cap, and SmtpPasswordEnv names the variable read when no password is typed.
 */
using System.Collections.Generic;

namespace Dradarex.Core;

/// <summary>论文简报的研究方向与发信设置；SMTP 密码只从环境变量或窗口读取，不保存。</summary>
public sealed class PaperSettings
{
    public List<string> Topics { get; set; } = [];
    public int MaxPapers { get; set; } = 10;
    public string RecipientEmail { get; set; } = "";
    public string SenderEmail { get; set; } = "";
    public string SmtpHost { get; set; } = "";
    public int SmtpPort { get; set; } = 587;
    public string SmtpUsername { get; set; } = "";
    public string SmtpPasswordEnv { get; set; } = "DRADAREX_SMTP_PASSWORD";
    public string EmailSubjectPrefix { get; set; } = "[论文简报] ";
}
