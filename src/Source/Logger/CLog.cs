/*
 * Writes timestamped log lines to a daily file under the application folder, and optionally to a
 * WinForms TextBox and to subscribers of a static event. OpenLog must be called before anything
 * reaches disk: it closes any open stream, re-reads the two settings from the app config, prunes
 * old month folders, opens the day's file for appending and arms a one-shot timer. That timer
 * calls OpenLog again just after midnight, so each day gets a new file and a new timer. The public
 * AddLog overloads take the shared lock, filter the message against OutputLogLevel and write it to
 * every attached output.
 */
using System;
using System.IO;
using System.Text;
using System.Windows.Forms;
using System.Threading;
using System.Configuration;

namespace CommonLog
{
    /// <summary>
    /// Bit flags that AddLog tests one by one, so a combined value must pass the filter for every
    /// bit it sets; LALL (0) sets no bit, is never filtered and gets an empty level label.
    /// </summary>
    public enum enLogLevel
    {
        // ログ出力設定 -------
        LALL = 0x00000000,
        // ユーザー用表示
        LERROR = 0x00000001,
        LWARN = 0x00000002,
        LINFO = 0x00000004,
        // 開発者用（詳細）
        DLERROR = 0x00000008,
        DLWARN = 0x00000010,
        DLINFO = 0x00000020
    }

    /// <summary>
    /// ログレベル
    /// </summary>
    public enum enOutLogLevel
    {
        /// <summary>
        /// Masks tested against the enLogLevel bit in the same position; USER (0x07) is
        /// ERROR|WARN|INFO, so the developer levels are suppressed by default.
        /// </summary>
        NULL = 0x00000000,
        // ユーザー用表示
        ERROR = 0x00000001,
        WARN = 0x00000002,
        INFO = 0x00000004,
        /// <summary>ユーザー用の運用時</summary>
        USER = 0x00000007,
        // 開発者用（詳細）
        DERROR = 0x00000008,
        DWARN = 0x00000010,
        DINFO = 0x00000020,
        /// <summary>ユーザー用、開発用</summary>
        ALL = 0x000000FF
    }

    /// <summary>
    /// ログを記録するクラスです。
    /// ログ表示用のTextBoxを指定できます。
    /// ログファイルを指定フォルダに記録します。
    /// </summary>
    public class CLog
    {
        /// <summary>
        /// Handlers run synchronously on the logging thread while the shared lock is held.
        /// </summary>
        public delegate void LoggerEventEventHandler(enLogLevel Level, string Data);
        //!< ログイベントイベントハンドラ

        public static event LoggerEventEventHandler LoggerEvent;
        //!< ログイベント

        private static object lockobject = new object();

        /// <summary>
        /// When set, every line that passes the filter is also appended here.
        /// </summary>
        private static TextBox m_tBoxLog = null;

        /// <summary>
        /// ログの日付が変わったのを監視するためのタイマーです
        /// </summary>
        private static System.Threading.Timer m_timerDateChangedObserve = null;

        /// <summary>
        /// ログファイルのフルパス
        /// </summary>
        public static string LogFilePath = string.Empty;

        /// <summary>
        /// ログファイルの日付
        /// </summary>
        public static DateTime LogFileDate = DateTime.Now;


        /// <summary>
        /// ログファイルのストリーム
        /// </summary>
        private static FileStream m_TraceStream = null;

        /// <summary>
        /// 出力するログの制御
        /// </summary>
        public static enOutLogLevel OutputLogLevel = enOutLogLevel.USER;

        /// <summary>
        /// <para>ログファイルを削除する周期（単位：月）</para>
        /// <para>指定した月より古いログは削除する</para>
        /// </summary>
        public static int OutputLogDeleteCycle = 12;


        /// <summary>
        /// 設定ファイルの値を変更
        /// </summary>
        private static void SetInitConfigurationParam()
        {
            // A missing key yields null, TryParse fails, and the default applies.
            int configValue;
            if (!int.TryParse(
                ConfigurationManager.AppSettings["OutputLogLevel"],
                out configValue))
            {
                OutputLogLevel = enOutLogLevel.USER;
            }
            else
            {
                try
                {
                    // Any integer is accepted as a mask, e.g. 3 enables ERROR and WARN only.
                    OutputLogLevel = (enOutLogLevel)configValue;
                }
                catch
                {
                    OutputLogLevel = enOutLogLevel.USER;
                }
            }

            if (!int.TryParse(
                ConfigurationManager.AppSettings["OutputLogDeleteCycle"],
                out configValue))
            {
                OutputLogDeleteCycle = 12;
            }
            else
            {
                // No range check: 0 or a negative value moves the pruning cutoff onto the current
                // month or later, so OpenLog deletes the folder it is about to write into.
                OutputLogDeleteCycle = configValue;
            }
        }

        /// <summary>
        /// ログ書き込みクラスの初期化
        /// </summary>
        static CLog()
        {
        }


        /// <summary>
        /// ログ書き込みクラスの解放
        /// </summary>
        ~CLog()
        {
            // ログを閉じる
            CloseLog();

            // Releases the date-change timer after the stream is closed.
            if (null != m_timerDateChangedObserve)
            {
                m_timerDateChangedObserve.Dispose();
            }

            m_timerDateChangedObserve = null;
        }


        /// <summary>
        /// 表示用TextBoxの指定
        /// </summary>
        /// <param name="tBoxLog">ログ表示用TextBoxオブジェクト</param>
        public static void SetLogTextBox(TextBox tBoxLog)
        {
            m_tBoxLog = tBoxLog;
        }

        /// <summary>
        /// ログ出力レベルの設定
        /// </summary>
        /// <param name="debug"></param>
        public static void SetLogOutPutLevel(bool debug)
        {
            // True enables every level (ALL); false restores the USER mask.
            if (debug)
            {
                CLog.OutputLogLevel = enOutLogLevel.ALL;
            }
            else
            {
                CLog.OutputLogLevel = enOutLogLevel.USER;
            }
        }

        /// <summary>
        /// ログの記録
        /// </summary>
        /// <param name="Level">ログレベル</param>
        /// <param name="Msg">メッセージ</param>
        /// <param name="args">可変長の値</param>
        public static void AddLog(enLogLevel Level, string Msg, params object[] args)
        {
            lock (lockobject)
            {
                // String.Format throws FormatException when Msg has placeholders that args cannot
                // fill; the nested AddLog re-enters the same lock, which Monitor allows.
                string strMsg = String.Format(Msg, args);
                // Passing string.Empty rather than null selects the bracketed, millisecond format,
                // with an empty object name before " - ".
                AddLog(string.Empty, Level, strMsg, string.Empty);
            }
        }

        /// <summary>
        /// ログの記録
        /// </summary>
        /// <param name="Level">ログレベル</param>
        /// <param name="Msg">メッセージ</param>
        public static void AddLog(enLogLevel Level, string Msg)
        {
            lock (lockobject)
            {
                AddLog(string.Empty, Level, Msg, string.Empty);
            }
        }

        /// <summary>
        /// ログの記録
        /// </summary>
        /// <param name="LogObj">ログメセージを記録するオブジェクト</param>
        /// <param name="Level">ログレベル</param>
        /// <param name="Msg">ログメッセージ</param>
        private static void AddLog(object LogObj, enLogLevel Level, string Msg, string sDBConn)
        {
            // Each matching bit overwrites the label, and any matching bit whose output flag is
            // off drops the message. E.g. LERROR|LINFO with OutputLogLevel ERROR is dropped at the
            // INFO check. The last matching check sets the label.
            string level = "";
            // このログの出力レベル
            var thisLogLevel = OutputLogLevel;

            if ((Level & enLogLevel.LERROR) == enLogLevel.LERROR)
            {
                level = "ERROR::";
                if ((thisLogLevel & enOutLogLevel.ERROR) == 0)
                {
                    return;
                }
            }
            if ((Level & enLogLevel.LINFO) == enLogLevel.LINFO)
            {
                level = "INFO ::";
                if ((thisLogLevel & enOutLogLevel.INFO) == 0)
                {
                    return;
                }
            }
            if ((Level & enLogLevel.LWARN) == enLogLevel.LWARN)
            {
                level = "WARN ::";
                if ((thisLogLevel & enOutLogLevel.WARN) == 0)
                {
                    return;
                }
            }
            if ((Level & enLogLevel.DLERROR) == enLogLevel.DLERROR)
            {
                level = "DEBUG ERROR::";
                if ((thisLogLevel & enOutLogLevel.DERROR) == 0)
                {
                    return;
                }
            }
            // DINFO is tested before DWARN, so a value carrying both is labelled DEBUG WARN.
            if ((Level & enLogLevel.DLINFO) == enLogLevel.DLINFO)
            {
                level = "DEBUG INFO ::";
                if ((thisLogLevel & enOutLogLevel.DINFO) == 0)
                {
                    return;
                }
            }
            if ((Level & enLogLevel.DLWARN) == enLogLevel.DLWARN)
            {
                level = "DEBUG WARN ::";
                if ((thisLogLevel & enOutLogLevel.DWARN) == 0)
                {
                    return;
                }
            }

            if (Msg == null)
            {
                Msg = string.Empty;
            }
            // Only one leading CRLF is removed; the line terminator is added below.
            if (Msg.StartsWith("\r\n"))
            {
                Msg = Msg.Substring(2);
            }

            // ログ取得AP
            Encoding enc = Encoding.GetEncoding(932);

            // ログデータ編集
            string strLine;
            // Lines are encoded with code page 932 before writing. Both public overloads pass a
            // non-null object, so this branch always runs for them. An example line is
            // "[yyyy/MM/dd HH:mm:ss.123]WARN :: - text".
            if (LogObj != null)
            {
                strLine = "[" + DateTime.Now.ToString("yyyy/MM/dd HH:mm:ss") + "." + string.Format("{0:D3}", DateTime.Now.Millisecond) + "]"
                                    + level + LogObj.ToString()
                                    + " - " + Msg
                                    + "\r\n";
            }
            else
            {
                // Reached only with a null LogObj; it uses the culture's default DateTime format
                // without milliseconds.
                strLine = DateTime.Now.ToString() + " " + level + Msg + "\r\n";
            }

            // After CloseLog the stream stays referenced but CanWrite is false, so writes are
            // skipped until OpenLog succeeds. Flushing each line puts it on disk immediately.
            if (m_TraceStream != null && m_TraceStream.CanWrite)
            {
                m_TraceStream.Write(enc.GetBytes(strLine), 0, enc.GetByteCount(strLine));
                m_TraceStream.Flush();
            }

            // ログ表示用TextBoxに追加する（UIスレッド以外からはTextBoxのスレッドに任せる）
            if (m_tBoxLog != null)
            {
                // From non-UI threads the append is queued with BeginInvoke and does not wait.
                // Such lines can therefore appear after lines appended later on the UI thread.
                if (m_tBoxLog.InvokeRequired)
                {
                    m_tBoxLog.BeginInvoke(new Action<string>(m_tBoxLog.AppendText), strLine);
                }
                else
                {
                    m_tBoxLog.AppendText(strLine);
                }
            }

            // ログのイベントを発行する
            if (null != LoggerEvent)
            {
                // Subscribers receive the original Level and the trimmed message, not the
                // formatted line with timestamp and label.
                LoggerEvent(Level, Msg);
            }
        }

        /// <summary>
        /// ログファイルを閉じる
        /// </summary>
        public static void CloseLog()
        {
            // Takes no lock itself; OpenLog calls it inside the lock.
            if (m_TraceStream != null)
            {
                m_TraceStream.Close();
            }
            return;
        }

        /// <summary>
        /// ログファイルを開く
        /// </summary>
        public static void OpenLog()
        {
            lock (lockobject)
            {
                // Closing first means a reopen on the same day appends to the same file, and a
                // reopen after midnight switches to the new day's file.
                CloseLog();

                // Settings are re-read on each open, including the midnight reopen, so config
                // changes apply from the next day.
                SetInitConfigurationParam();

                LogFileDate = DateTime.Now;
                // ログファイルを書き出し先のディレクトリおよび、ファイル名
                try
                {
                    string LogDirPath = Path.Combine(Application.StartupPath, "ApplicationLog");
                    // Month folders are named yyyyMM, which makes the string comparison used for
                    // pruning match chronological order.
                    string LogSubDirPath = Path.Combine(LogDirPath, LogFileDate.ToString("yyyyMM"));

                    try
                    {
                        // Failures here are swallowed. If the folders are still missing,
                        // GetDirectories or the FileStream below throws into the outer catch, and
                        // no file is opened.
                        if (!Directory.Exists(LogDirPath))
                        {           //上記のフォルダが無ければ作成
                            Directory.CreateDirectory(LogDirPath);
                        }

                        if (!Directory.Exists(LogSubDirPath))
                        {
                            Directory.CreateDirectory(LogSubDirPath);
                        }
                    }
                    catch (UnauthorizedAccessException)
                    {
                    }
                    catch (IOException)
                    {
                    }
                    catch (Exception)
                    {
                    }

                    LogFilePath = Path.Combine(LogSubDirPath, Application.ProductName + LogFileDate.ToString("yyyyMMdd") + ".log");

                    #region 設定ファイルで指定された期日より古いログは削除する
                    // 指定した月次（または）期日より古いログは削除する
                    DateTime chkday;
                    string stringCheckDate;
                    // With a cycle of 12 in March, the cutoff is March of the previous year; that
                    // folder and every earlier one are removed because the comparison includes
                    // equality.
                    chkday = DateTime.Now.AddMonths(-OutputLogDeleteCycle);
                    // 文字列化
                    stringCheckDate = string.Format("{0}{1:D2}", chkday.Year, chkday.Month);

                    // フォルダは日付で作成しているので、フォルダ単位で消す
                    var folders = Directory.GetDirectories(LogDirPath);

                    foreach (var folder in folders)
                    {
                        try
                        {
                            var fname = Path.GetFileName(folder);

                            // Each folder is deleted recursively in its own try, so one locked
                            // folder does not stop the rest.
                            if (fname.CompareTo(stringCheckDate) <= 0)
                            {
                                Directory.Delete(folder, true);
                            }
                        }
                        catch (Exception)
                        {
                            // 処理を継続したいので何もしない。
                        }
                    }
                    #endregion //

                    if (LogFilePath != null)
                    {
                        // Append creates the file if it is missing and otherwise continues it.
                        m_TraceStream = new FileStream(LogFilePath, FileMode.Append);
                    }

                    // ログファイル日付が変わるまでのミリ秒数を計算（不実行の間にログファイルの日付が変わることはまずありえないが）
                    var time = DateTime.Now.Date.AddDays(1) - DateTime.Now;
                    // 10秒プラスしたところで実行させる
                    time = time.Add(TimeSpan.FromSeconds(10));

                    // 日付が変わったのを監視するタイマーを開始
                    if (null != m_timerDateChangedObserve)
                    {
                        // The old timer is disposed even when this call is running inside its own
                        // callback; the new timer replaces it.
                        m_timerDateChangedObserve.Dispose();
                    }
                    m_timerDateChangedObserve = null;
                    m_timerDateChangedObserve = new System.Threading.Timer(new TimerCallback(TimerDateChangedObserveProc));
                    // The due time is the time left until midnight plus 10 seconds, so
                    // DateTime.Now is already on the new day when OpenLog runs. Opening at
                    // 23:00:00 gives 3,600,000 + 10,000 = 3,610,000 ms, and a period of -1 makes
                    // the timer fire once.
                    m_timerDateChangedObserve.Change((int)time.TotalMilliseconds, -1);
                }
                catch (Exception)
                {
                    // エラー
                    return;
                }
            }
        }

        /// <summary>
        /// 日付が変わったのを監視するためのタイマーで実行させる処理
        /// </summary>
        /// <param name="state"></param>
        private static void TimerDateChangedObserveProc(object state)
        {
            // ログファイルを開き直し、その日のファイルへ保存するようにする
            OpenLog();
        }
    }
}
