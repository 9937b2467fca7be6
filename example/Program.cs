/*
 * Builds a window with a read-only log box, routes DataManager's log and login-status events onto
 * it, and hands DataManager a login callback plus the form before running the message loop.
 */
using System;
using System.Windows.Forms;

namespace DataCenterPlug.Example
{
    /// <summary>
    /// 示例宿主：创建主窗体，把它和登录回调交给 DataManager，显示日志和登录状态
    /// 用法：Example.exe 账号 密码
    /// </summary>
    static class Program
    {
        [STAThread]
        static void Main(string[] args)
        {
            Form form = new Form { Text = "DataCenterPlug", Width = 800, Height = 500 };
            TextBox log = new TextBox { Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Vertical, Dock = DockStyle.Fill };
            form.Controls.Add(log);

            // BeginInvoke queues each update on the form's UI thread, so these handlers can be
            // raised from other threads.
            DataManager.Instance.EventAppendLog += (line) => form.BeginInvoke(new Action(() => log.AppendText(line)));
            DataManager.Instance.EventLoginStatusChanged += (status) => form.BeginInvoke(new Action(() =>
            {
                form.Text = string.Format("DataCenterPlug - {0} ({1})", status.name, status.isOnLine ? "在线" : "离线");
            }));

            bool asked = false;
            // The callback answers the first request with the two command-line arguments, so the
            // program needs both. Every later request only logs the given title and returns null.
            DataManager.Instance.Init((title) =>
            {
                if (asked)
                {
                    log.AppendText(title + "\r\n");
                    return null;
                }
                asked = true;
                return new LoginAccountInfo { account = args[0], password = args[1] };
            }, form);

            Application.Run(form);
        }
    }
}
