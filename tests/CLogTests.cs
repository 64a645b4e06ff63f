/*
 * xUnit tests that drive the static CLog through its public members and check the log file, the
 * LoggerEvent subscribers and an attached TextBox. Each test calls Open, which reopens the log and
 * records the file's current length. It then writes entries and passes that length to LinesSince,
 * which reads only the bytes appended after it. Earlier content in the day's file therefore never
 * affects a test. Handlers added to the shared static event are removed before each test ends.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Windows.Forms;
using CommonLog;
using Xunit;

namespace CommonLog.Tests
{
    /// <summary>
    /// CLog は static なので、テストはすべてこのクラスに置き、順に実行する
    /// </summary>
    public class CLogTests
    {
        /// <summary>
        /// Appended bytes are decoded with code page 932, the encoding the log file is expected to
        /// use; another encoding would garble the Japanese messages.
        /// </summary>
        private static readonly Encoding m_enc = Encoding.GetEncoding(932);

        /// <summary>
        /// Matches the bracketed timestamp that starts each line: year/month/day,
        /// hour:minute:second and a three-digit millisecond part. Tests append the level label and
        /// message after it.
        /// </summary>
        private const string m_stamp = @"^\[\d{4}/\d\d/\d\d \d\d:\d\d:\d\d\.\d{3}\]";

        /// <summary>
        /// ログを開き直し、その時点のファイルの長さを返す
        /// </summary>
        private static long Open()
        {
            CLog.OpenLog();
            // The length read right after OpenLog becomes the offset LinesSince reads from.
            return new FileInfo(CLog.LogFilePath).Length;
        }

        /// <summary>
        /// start 以降に書かれたログの行
        /// </summary>
        private static string[] LinesSince(long start)
        {
            // FileShare.ReadWrite permits opening the file while another handle has it open for
            // writing.
            using (var fs = new FileStream(CLog.LogFilePath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
            {
                // Only the bytes appended since start are read; with nothing appended the array is
                // empty and the EndsWith check below fails.
                var bytes = new byte[fs.Length - start];
                fs.Seek(start, SeekOrigin.Begin);
                fs.Read(bytes, 0, bytes.Length);
                var text = m_enc.GetString(bytes);
                Assert.EndsWith("\r\n", text);
                // Every entry must end with CRLF. Dropping the final CRLF before splitting avoids
                // a trailing empty element, so two entries give exactly two lines.
                return text.Substring(0, text.Length - 2).Split(new[] { "\r\n" }, StringSplitOptions.None);
            }
        }

        [Fact]
        public void OpenLog_ReadsConfigAndOpensTodaysFile()
        {
            // OpenLog is expected to replace these values with level ALL and a delete cycle of 12,
            // whatever was set before it.
            CLog.OutputLogLevel = enOutLogLevel.NULL;
            CLog.OutputLogDeleteCycle = 5;

            CLog.OpenLog();

            Assert.Equal(enOutLogLevel.ALL, CLog.OutputLogLevel);
            Assert.Equal(12, CLog.OutputLogDeleteCycle);
            Assert.Equal(DateTime.Today, CLog.LogFileDate.Date);
            Assert.True(File.Exists(CLog.LogFilePath));
        }

        [Fact]
        public void OpenLog_DeletesMonthFoldersAtOrBeforeCycle()
        {
            var logDir = Path.Combine(Application.StartupPath, "ApplicationLog");
            // A folder 12 months back equals the cycle and must be deleted, while last month's
            // folder lies inside the cycle and must survive.
            var old = Path.Combine(logDir, DateTime.Now.AddMonths(-12).ToString("yyyyMM"));
            var lastMonth = Path.Combine(logDir, DateTime.Now.AddMonths(-1).ToString("yyyyMM"));
            Directory.CreateDirectory(old);
            File.WriteAllText(Path.Combine(old, "old.log"), "old");
            Directory.CreateDirectory(lastMonth);

            CLog.OpenLog();

            Assert.False(Directory.Exists(old));
            Assert.True(Directory.Exists(lastMonth));
            // The expected path is the current yyyyMM folder, then the product name, yyyyMMdd and
            // .log.
            Assert.Equal(Path.Combine(logDir, DateTime.Now.ToString("yyyyMM"), Application.ProductName + DateTime.Now.ToString("yyyyMMdd") + ".log"), CLog.LogFilePath);
            Assert.True(File.Exists(CLog.LogFilePath));
        }

        [Fact]
        public void AddLog_AppendsShiftJisLines()
        {
            var start = Open();

            CLog.AddLog(enLogLevel.LERROR, "ログ出力エラー");
            // The format overload fills {0} and {1} like string.Format, so the message becomes "3件
            // 完了".
            CLog.AddLog(enLogLevel.LINFO, "{0}件 {1}", 3, "完了");

            var lines = LinesSince(start);
            Assert.Equal(2, lines.Length);
            Assert.Matches(m_stamp + @"ERROR:: - ログ出力エラー$", lines[0]);
            Assert.Matches(m_stamp + @"INFO :: - 3件 完了$", lines[1]);
        }

        [Fact]
        public void AddLog_LabelsEachLevel()
        {
            var start = Open();
            // The labels are padded with spaces so WARN and INFO take the same width as ERROR.
            var levels = new Dictionary<enLogLevel, string>
            {
                { enLogLevel.LERROR, "ERROR::" },
                { enLogLevel.LWARN, "WARN ::" },
                { enLogLevel.LINFO, "INFO ::" },
                { enLogLevel.DLERROR, "DEBUG ERROR::" },
                { enLogLevel.DLWARN, "DEBUG WARN ::" },
                { enLogLevel.DLINFO, "DEBUG INFO ::" },
            };

            foreach (var level in levels.Keys)
            {
                CLog.AddLog(level, "m");
            }

            var lines = LinesSince(start);
            Assert.Equal(levels.Count, lines.Length);
            var i = 0;
            // Keys and Values enumerate in the same order, so lines[i] pairs with the label of the
            // i-th level written.
            foreach (var label in levels.Values)
            {
                Assert.Matches(m_stamp + System.Text.RegularExpressions.Regex.Escape(label) + " - m$", lines[i++]);
            }
        }

        [Fact]
        public void AddLog_NullIsEmptyAndLeadingNewLineDropped()
        {
            var start = Open();

            // A null message is expected to log empty text, and a leading CRLF is expected to be
            // dropped so the entry stays on one line.
            CLog.AddLog(enLogLevel.LWARN, null);
            CLog.AddLog(enLogLevel.LWARN, "\r\nnext");

            var lines = LinesSince(start);
            Assert.Matches(m_stamp + @"WARN :: - $", lines[0]);
            Assert.Matches(m_stamp + @"WARN :: - next$", lines[1]);
        }

        [Fact]
        public void SetLogOutPutLevel_FiltersFileAndEvent()
        {
            var start = Open();
            var events = new List<string>();
            CLog.LoggerEventEventHandler handler = (level, msg) => events.Add(msg);
            CLog.LoggerEvent += handler;

            // With debug output off, the DLINFO entry must reach neither the file nor the event,
            // while LINFO still passes.
            CLog.SetLogOutPutLevel(false);
            CLog.AddLog(enLogLevel.DLINFO, "debug off");
            CLog.AddLog(enLogLevel.LINFO, "user");
            CLog.SetLogOutPutLevel(true);
            CLog.AddLog(enLogLevel.DLINFO, "debug on");
            CLog.LoggerEvent -= handler;

            var lines = LinesSince(start);
            Assert.Equal(2, lines.Length);
            Assert.EndsWith(" - user", lines[0]);
            Assert.EndsWith(" - debug on", lines[1]);
            Assert.Equal(new[] { "user", "debug on" }, events);
        }

        [Fact]
        public void OutputLogLevel_EachBitFiltersItsOwnLevel()
        {
            var start = Open();
            // Only the WARN and DERROR bits are set, so the LERROR and DLWARN entries are dropped
            // and two of the four remain.
            CLog.OutputLogLevel = enOutLogLevel.WARN | enOutLogLevel.DERROR;

            CLog.AddLog(enLogLevel.LERROR, "error");
            CLog.AddLog(enLogLevel.LWARN, "warn");
            CLog.AddLog(enLogLevel.DLERROR, "debug error");
            CLog.AddLog(enLogLevel.DLWARN, "debug warn");

            var lines = LinesSince(start);
            Assert.Equal(2, lines.Length);
            Assert.EndsWith("WARN :: - warn", lines[0]);
            Assert.EndsWith("DEBUG ERROR:: - debug error", lines[1]);
        }

        [Fact]
        public void LoggerEvent_GetsLevelAndMessage()
        {
            Open();
            var events = new List<Tuple<enLogLevel, string>>();
            CLog.LoggerEventEventHandler handler = (level, msg) => events.Add(Tuple.Create(level, msg));
            CLog.LoggerEvent += handler;

            // The event must receive the formatted message "警告 1", not the format string.
            CLog.AddLog(enLogLevel.LWARN, "警告 {0}", 1);
            CLog.LoggerEvent -= handler;

            Assert.Equal(new[] { Tuple.Create(enLogLevel.LWARN, "警告 1") }, events);
        }

        [Fact]
        public void SetLogTextBox_ShowsEachLine()
        {
            var start = Open();
            var tBoxLog = new TextBox { Multiline = true };
            CLog.SetLogTextBox(tBoxLog);
            CLog.SetLogOutPutLevel(false);

            CLog.AddLog(enLogLevel.LINFO, "一行目");
            CLog.AddLog(enLogLevel.DLINFO, "表示しない");
            CLog.AddLog(enLogLevel.LERROR, "二行目");
            // Detaching stops further writes. The box text must equal the file's new lines, each
            // ending with CRLF, so the DLINFO line is absent from both.
            CLog.SetLogTextBox(null);

            Assert.Equal(string.Join("\r\n", LinesSince(start)) + "\r\n", tBoxLog.Text);
        }

        [Fact]
        public void CloseLog_StopsFileButNotEvent()
        {
            var start = Open();
            var events = new List<string>();
            CLog.LoggerEventEventHandler handler = (level, msg) => events.Add(msg);
            CLog.LoggerEvent += handler;

            CLog.CloseLog();
            CLog.AddLog(enLogLevel.LERROR, "after close");
            CLog.LoggerEvent -= handler;

            // After CloseLog the file length must stay at start, while subscribers still receive
            // the entry.
            Assert.Equal(start, new FileInfo(CLog.LogFilePath).Length);
            Assert.Equal(new[] { "after close" }, events);
        }
    }
}
