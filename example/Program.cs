/*
 * Demo that opens the log, mirrors log lines into a window's TextBox and log events to the
 * console, and records each command-line argument as an INFO entry. It then shows the window and
 * closes the log once the window closes.
 */
using System;
using System.Windows.Forms;
using CommonLog;

namespace CommonLog.Example
{
    /// <summary>
    /// CLog を呼び出すプログラムの例です。
    /// 引数をひとつずつ INFO のログとして記録し、ウィンドウの TextBox に表示します。
    /// </summary>
    internal static class Program
    {
        [STAThread]
        private static void Main(string[] args)
        {
            // ログを開く
            CLog.OpenLog();

            var form = new Form { Text = "CommonLog Example" };
            var tBoxLog = new TextBox { Multiline = true, Dock = DockStyle.Fill, ScrollBars = ScrollBars.Vertical };
            form.Controls.Add(tBoxLog);
            // Log lines are shown in this TextBox, which fills the form.
            CLog.SetLogTextBox(tBoxLog);

            // ログのイベントをコンソールに出す
            CLog.LoggerEvent += (level, msg) => Console.WriteLine("{0}: {1}", level, msg);

            foreach (var arg in args)
            {
                CLog.AddLog(enLogLevel.LINFO, arg);
            }

            // Blocks until the form is closed, so CloseLog runs only after the window is gone.
            Application.Run(form);

            // ログを閉じる
            CLog.CloseLog();
        }
    }
}
