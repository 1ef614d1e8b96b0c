/*
 * Makes the app run once per session and supplies its modal dialogs. Main claims a named mutex,
 * exits quietly if another process holds it, sets DPI awareness, stores the screen's DPI ratio in
 * UI.Sc and runs MainForm, releasing the mutex however Run ends. Bg runs a function on a
 * background thread and posts its result, or the exception it threw, back to a control's UI
 * thread. BusyDialog, KeyDialog and DownloadDialog build on Bg and refuse to close while that work
 * is pending. DlgKit holds the button, layout and size helpers every dialog here uses.
 */
using System;
using System.Drawing;
using System.Threading;
using System.Windows.Forms;

namespace MyTaskTracker
{
    static class Program
    {
        /// <summary>
        /// The Local\ prefix puts the mutex in the per-session namespace, so another logged-on user
        /// can still start their own copy.
        /// </summary>
        public const string MutexName = @"Local\TrimBoard_SingleInstance";

        static Mutex instance;

        [STAThread]
        static void Main(string[] args)
        {
            bool owns;
            // Passing true asks for initial ownership; owns reports whether this process got it or
            // the mutex already existed under another owner.
            instance = new Mutex(true, MutexName, out owns);
            if (!owns)
            {
                // The handle is closed without ReleaseMutex because this process never owned the
                // mutex.
                instance.Close();
                instance = null;
                return;
            }

            try
            {
                // The call is wrapped so that a failure to set DPI awareness does not stop
                // startup.
                try { UI.SetProcessDPIAware(); } catch { }
                Application.EnableVisualStyles();
                Application.SetCompatibleTextRenderingDefault(false);
                using (Graphics g = Graphics.FromHwnd(IntPtr.Zero))
                    UI.Sc = g.DpiX / 96f;
                Application.Run(new MainForm());
            }
            finally
            {
                // The finally block frees the mutex even when Application.Run throws, so a later
                // launch is not turned away.
                ReleaseInstanceMutex();
            }
        }

        public static bool ReleaseInstanceMutex()
        {
            // The field is cleared before releasing, so a second call finds null and returns false
            // instead of releasing twice.
            Mutex m = instance;
            instance = null;
            if (m == null) return false;
            // ReleaseMutex throws when the calling thread does not own the mutex. The error is
            // ignored and the handle is closed anyway.
            try { m.ReleaseMutex(); } catch { }
            m.Close();
            return true;
        }

        public static bool ReacquireInstanceMutex()
        {
            bool owns;
            // This succeeds only if no other process grabbed the name while it was free. On
            // failure the new handle is closed and instance stays as it was.
            Mutex m = new Mutex(true, MutexName, out owns);
            if (!owns) { m.Close(); return false; }
            instance = m;
            return true;
        }
    }

    public static class Bg
    {
        /// <summary>
        /// The done callback gets whatever work returned, or the exception it threw, on owner's UI
        /// thread via BeginInvoke. If owner is gone or has no handle yet, done is silently skipped.
        /// </summary>
        public static void Run(Control owner, Func<object> work, Action<object> done)
        {
            Thread t = new Thread(delegate ()
            {
                object result;
                try { result = work(); }
                catch (Exception ex) { result = ex; }

                try
                {
                    if (done != null && owner != null && !owner.IsDisposed && owner.IsHandleCreated)
                        owner.BeginInvoke(done, result);
                }
                catch { }
            });
            // A background thread does not keep the process alive after the main form closes.
            t.IsBackground = true;
            t.Name = "TrimBoard.Net";
            t.Start();
        }
    }

    // ---------------------------------------------------------- общие диалоги

    static class DlgKit
    {
        // Обыкновенная кнопка диалога. Ширину выбираем по тому, что на ней написано.
        public static Button MakeButton(string text, bool primary, bool danger)
        {
            Font f = (primary || danger) ? Theme.FB(9f) : Theme.F(9f);
            // The width is the larger of UI.S(85) and the measured text plus UI.S(22), so long
            // captions widen the button instead of being clipped.
            int w = Math.Max(UI.S(85), TextRenderer.MeasureText(text, f).Width + UI.S(22));
            // When both flags are set, danger wins and the button is red.
            Color back  = danger ? Theme.Red : (primary ? Theme.Accent : Theme.Head);
            Color fore  = (primary || danger) ? Color.White : Theme.Muted;
            return UI.Btn(text, f, fore, back, 0, 0, w, UI.S(30));
        }

        // Кнопки для диалога в ряд у правого края: последняя — самая правая.
        public static void PlaceRight(Control parent, int right, int y, params Button[] buttons)
        {
            int gap = UI.S(6);
            int x = right;
            // Walking from the last button leftwards pins the last one to right. With right 300,
            // widths 85 and 100 and a gap of 6, the last lands at x 200 and the first at 109.
            for (int i = buttons.Length - 1; i >= 0; i--)
            {
                x -= buttons[i].Width;
                buttons[i].Location = new Point(x, y);
                parent.Controls.Add(buttons[i]);
                x -= gap;
            }
        }

        public static Label Text(string text, Font f, Color fore, int x, int y, int w, int h)
        {
            Label l = UI.Lbl(text, f, fore, Theme.Bg, x, y, w, h);
            l.TextAlign = ContentAlignment.TopLeft;
            return l;
        }

        public static string HumanSize(long bytes)
        {
            // Negative values also fall into this branch. The decimal separator in the MB form
            // follows the current culture, so 1572864 gives "1.5" or "1,5".
            if (bytes < 1024L) return bytes + " Б";
            if (bytes < 1024L * 1024L) return (bytes / 1024.0).ToString("0") + " КБ";
            return (bytes / 1024.0 / 1024.0).ToString("0.0") + " МБ";
        }
    }

    // ---------------------------------------------------------- сообщения

    public class MessageDialog : BaseDialog
    {
        const float TextSize = 9.5f;

        /// <summary>
        /// Choice is the index of the clicked button. Closing by Escape or the title bar leaves it
        /// at 0, the same as the first button.
        /// </summary>
        public int Choice;

        static int CalcHeight(string text)
        {
            // This repeats the constructor's text width because it runs before the base
            // constructor, when ClientSize is not yet available. Keep the two in sync or the text
            // and buttons will overlap.
            int w   = UI.S(400) - UI.S(16) * 2;
            int txt = UI.MeasureHeight(text, Theme.F(TextSize), w);
            // The height is the text top at 46, the text, an 18 gap, a 30-high button row and a 14
            // bottom margin, each passed through UI.S.
            return UI.S(46) + txt + UI.S(18) + UI.S(30) + UI.S(14);
        }

        public MessageDialog(string caption, string text, string[] buttons, int primary, bool danger = false)
            : base(caption, UI.S(400), CalcHeight(text))
        {
            int pad = UI.S(16);
            int w   = ClientSize.Width - pad * 2;
            int th  = UI.MeasureHeight(text, Theme.F(TextSize), w);

            Controls.Add(DlgKit.Text(text, Theme.F(TextSize), Theme.Text, pad, UI.S(46), w, th + UI.S(4)));

            Button[] bs = new Button[buttons.Length];
            for (int i = 0; i < buttons.Length; i++)
            {
                // idx is copied per iteration so each click handler captures its own index rather
                // than the final loop value.
                int idx = i;
                // The primary button becomes red instead of accent-coloured when danger is set.
                bs[i] = DlgKit.MakeButton(buttons[i], i == primary && !danger, danger && i == primary);
                bs[i].Click += delegate { Choice = idx; DialogResult = DialogResult.OK; Close(); };
            }
            DlgKit.PlaceRight(this, ClientSize.Width - UI.S(12), ClientSize.Height - UI.S(44), bs);
            // An out-of-range primary gets no default button and no highlight.
            if (primary >= 0 && primary < bs.Length) AcceptButton = bs[primary];

            // KeyPreview lets the form see Escape before the focused button handles it.
            KeyPreview = true;
            KeyDown += new KeyEventHandler(CloseOnEscape);
        }

        public static int Show(IWin32Window owner, string caption, string text, string[] buttons,
                               int primary, bool danger = false)
        {
            using (MessageDialog d = new MessageDialog(caption, text, buttons, primary, danger))
            {
                d.ShowDialog(owner);
                return d.Choice;
            }
        }

        public static void Info(IWin32Window owner, string caption, string text)
        {
            Show(owner, caption, text, new[] { "Понятно" }, 0, false);
        }

        void CloseOnEscape(object sender, KeyEventArgs e)
        {
            if (e.KeyCode == Keys.Escape) Close();
        }
    }

    // ---------------------------------------------------------- занято

    public class BusyDialog : BaseDialog
    {
        readonly Func<object> work;
        object result;
        bool done;
        System.Windows.Forms.Timer anim;

        public BusyDialog(string text, Func<object> fn) : base("TrimBoard", UI.S(360), UI.S(122))
        {
            work = fn;
            int pad = UI.S(16);
            int w   = ClientSize.Width - pad * 2;

            Controls.Add(DlgKit.Text(text, Theme.F(9.5f), Theme.Text, pad, UI.S(48), w, UI.S(22)));

            Panel track = new Panel();
            track.BackColor = Theme.Inset;
            track.SetBounds(pad, UI.S(82), w, UI.S(6));
            Panel block = new Panel();
            block.BackColor = Theme.Accent;
            block.SetBounds(0, 0, w / 4, UI.S(6));
            track.Controls.Add(block);
            Controls.Add(track);

            // Every 30 ms the block moves UI.S(4) right. Once its left edge passes the track's
            // width, it wraps to -block.Width and slides in again from the left.
            anim = new System.Windows.Forms.Timer(); anim.Interval = 30; anim.Tick += delegate
            {
                int x = block.Left + UI.S(4);
                block.Left = x > track.Width ? -block.Width : x;
            };

            // The work starts only once the dialog is shown, so it has a handle and Bg can deliver
            // the result to it.
            Shown += delegate
            {
                anim.Start();
                // done is set before Close so OnFormClosing lets this close through.
                Bg.Run(this, work, delegate(object r) { result = r; done = true; anim.Stop(); DialogResult = DialogResult.OK; Close(); });
            };
        }

        protected override void OnFormClosing(FormClosingEventArgs e)
        {
            // Пока работа не закончилась, окно не закрывается.
            if (!done) { e.Cancel = true; return; }
            base.OnFormClosing(e);
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && anim != null) anim.Dispose();
            base.Dispose(disposing);
        }

        public static object Run(IWin32Window owner, string text, Func<object> fn)
        {
            using (BusyDialog d = new BusyDialog(text, fn))
            {
                d.ShowDialog(owner);
                // The result can be an Exception, because Bg hands back what work threw. Callers
                // must check its type.
                return d.result;
            }
        }
    }

    // ---------------------------------------------------------- ключ и лицензия

    public class KeyDialog : BaseDialog
    {
        readonly ObveMex.LicenseClient client;
        TextBox box;
        Label status;
        Button ok, cancel;
        bool busy;

        public bool KeyActivated;
        public string ResultMessage;

        public KeyDialog(ObveMex.LicenseClient c, string prefill) : base("Ввести ключ", UI.S(390), UI.S(232))
        {
            client = c;
            int pad = UI.S(16);
            int w   = ClientSize.Width - pad * 2;
            int y   = UI.S(46);

            Controls.Add(DlgKit.Text(
                "Ключ приходит на почту после оплаты. Одним ключом можно пользоваться на 2 компьютерах.",
                Theme.F(9), Theme.Muted, pad, y, w, UI.S(36)));
            y += UI.S(42);

            box = MakeBox(pad, y, w, UI.S(26), false);
            box.Font = Theme.Mono(10.5f);
            // Typed and pasted text is shown upper-case, and the key is sent as it appears.
            box.CharacterCasing = CharacterCasing.Upper;
            box.Text = prefill ?? "";
            Controls.Add(box);
            y += UI.S(34);

            status = DlgKit.Text("", Theme.F(8.5f), Theme.Muted, pad, y, w, UI.S(34));
            Controls.Add(status);

            cancel = DlgKit.MakeButton("Отмена", false, false);
            cancel.Click += delegate { DialogResult = DialogResult.Cancel; Close(); };
            ok = DlgKit.MakeButton("Активировать", true, false);
            ok.Click += new EventHandler(start);

            DlgKit.PlaceRight(this, ClientSize.Width - UI.S(12), ClientSize.Height - UI.S(44), cancel, ok);
            AcceptButton = ok;
            CancelButton = cancel;

            Shown += delegate { box.Focus(); box.SelectAll(); };
        }

        void SetBusy(bool on)
        {
            busy = on;
            box.Enabled = !on;
            ok.Enabled = !on;
            cancel.Enabled = !on;
        }

        void start(object sender, EventArgs e)
        {
            string key = box.Text.Trim();
            // The busy guard stops a second activation from repeated Enter presses while a request
            // is pending.
            if (busy) return;
            if (key.Length == 0) { box.Focus(); return; }

            SetBusy(true);
            status.ForeColor = Theme.Muted;
            status.Text = "Проверяем ключ на сервере obvemex.ru…";

            // The client is copied to a local so the background delegate captures the value, not
            // the dialog.
            ObveMex.LicenseClient c = client;
            Bg.Run(this, delegate { return c.Activate(key); }, onResult);
        }

        void onResult(object r)
        {
            SetBusy(false);
            ObveMex.Outcome o = r as ObveMex.Outcome;
            // Anything that is not an Outcome, such as an exception from Activate, becomes a
            // failed Outcome carrying its message.
            if (o == null) o = new ObveMex.Outcome(false, "Не удалось активировать ключ: " + (r is Exception ? ((Exception)r).Message : "" + r));

            ResultMessage = o.Message;
            if (o.Ok)
            {
                // ResultMessage is set on both paths, so callers can show the server's message
                // after success as well.
                KeyActivated = true;
                DialogResult = DialogResult.OK;
                Close();
                return;
            }

            status.ForeColor = Theme.Red;
            status.Text = o.Message;
            box.Focus();
            box.SelectAll();
        }

        protected override void OnFormClosing(FormClosingEventArgs e)
        {
            // While a check is running, closing is refused, including from the title bar, because
            // the buttons are disabled but the caption box is not.
            if (busy) { e.Cancel = true; return; }
            base.OnFormClosing(e);
        }
    }

    // ---------------------------------------------------------- обновление

    public class UpdateDialog : BaseDialog
    {
        public const int Later = 0, UpdateNow = 1, SkipVersion = 2;
        /// <summary>
        /// Choice defaults to Later, so closing by the title bar counts as Later.
        /// </summary>
        public int Choice = Later;

        public UpdateDialog(ObveMex.UpdateInfo u) : base("Обновление TrimBoard", UI.S(440), UI.S(380))
        {
            int pad = UI.S(16);
            int w   = ClientSize.Width - pad * 2;
            int y   = UI.S(46);

            Controls.Add(DlgKit.Text("Доступна версия TrimBoard " + u.Version,
                                     Theme.FB(11f), Theme.Text, pad, y, w, UI.S(24)));
            y += UI.S(28);


            string said = "У вас установлена версия " + u.Current + ". Программа закроется, установит новую версию и откроется снова — это около минуты. Ключ, задачи и данные не затрагиваются.";
            int sh = UI.MeasureHeight(said, Theme.F(9f), w);
            Controls.Add(DlgKit.Text(said, Theme.F(9f), Theme.Muted, pad, y, w, sh + UI.S(2)));
            y += sh + UI.S(10);

            Controls.Add(Cap("Что нового", pad, y, w));
            y += UI.S(18);

            // The box stretches down to UI.S(58) above the bottom, leaving room for the button
            // row.
            TextBox box = MakeBox(pad, y, w, ClientSize.Height - y - UI.S(58), true);
            box.ReadOnly = true;
            box.Font = Theme.F(9f);
            // Line breaks are first folded to \n and then expanded to \r\n, so "a\nb\r\nc" becomes
            // "a\r\nb\r\nc" and every line breaks in the multiline box.
            box.Text = string.IsNullOrEmpty((u.Changes ?? "").Trim()) ? "Описание изменений не указано." : u.Changes.Trim().Replace("\r\n", "\n").Replace("\n", "\r\n");
            box.TabStop = false;
            Controls.Add(box);
            int by = ClientSize.Height - UI.S(44);

            // This button sits alone at the left edge, apart from the right-aligned pair.
            Button later = DlgKit.MakeButton("Пропустить эту версию", false, false);
            later.Location = new Point(UI.S(12), by);
            later.Click += delegate { Choice = SkipVersion; DialogResult = DialogResult.OK; Close(); };
            Controls.Add(later);
            ToolTip tip = new ToolTip();
            tip.SetToolTip(later, "Не напоминать об этой версии. О следующей программа скажет.");

            Button no = DlgKit.MakeButton("Позже", false, false);
            // Only this path returns Cancel; the skip and update buttons both return OK, so
            // callers must read Choice.
            no.Click += delegate { Choice = Later; DialogResult = DialogResult.Cancel; Close(); };

            Button upd = DlgKit.MakeButton("Обновить", true, false);
            upd.Click += delegate { Choice = UpdateNow; DialogResult = DialogResult.OK; Close(); };

            DlgKit.PlaceRight(this, ClientSize.Width - UI.S(12), by, no, upd);
            AcceptButton = upd;
            CancelButton = no;
            Shown += delegate { upd.Focus(); };
        }
    }

    public class DownloadDialog : BaseDialog
    {
        readonly ObveMex.UpdateClient updater;
        readonly ObveMex.UpdateInfo update;
        Panel fill, track;
        Label detail;
        Button cancelBtn;

        /// <summary>
        /// cancel is volatile because the worker thread reads it through the () =&gt; cancel
        /// callback while the UI thread sets it.
        /// </summary>
        volatile bool cancel;
        bool busy;
        public string Path;
        public string Error;

        public DownloadDialog(ObveMex.UpdateClient up, ObveMex.UpdateInfo u) : base("Загрузка обновления", UI.S(400), UI.S(170))
        {
            updater = up;
            update = u;
            int pad = UI.S(16);
            int w   = ClientSize.Width - pad * 2;

            Controls.Add(DlgKit.Text("Скачиваем TrimBoard " + u.Version + "…",
                                     Theme.FB(10f), Theme.Text, pad, UI.S(46), w, UI.S(22)));

            track = new Panel();
            track.BackColor = Theme.Inset;
            track.SetBounds(pad, UI.S(76), w, UI.S(8));
            fill = new Panel();
            fill.BackColor = Theme.Accent;
            fill.SetBounds(0, 0, 0, UI.S(8));
            track.Controls.Add(fill);
            Controls.Add(track);

            detail = DlgKit.Text("Соединяемся с obvemex.ru…", Theme.F(8.5f), Theme.Muted, pad, UI.S(90), w, UI.S(18));
            Controls.Add(detail);

            cancelBtn = DlgKit.MakeButton("Отмена", false, false);
            cancelBtn.Click += delegate { RequestCancel(); };
            DlgKit.PlaceRight(this, ClientSize.Width - UI.S(12), ClientSize.Height - UI.S(44), cancelBtn);
            CancelButton = cancelBtn;

            Shown += new EventHandler(delegate { Start(); });
        }

        void Start()
        {
            busy = true;
            ObveMex.UpdateClient up = updater;
            ObveMex.UpdateInfo u = update;
            Bg.Run(this, delegate
            {
                try
                {
                    // Progress is posted back with BeginInvoke. Failures from a closed form are
                    // swallowed so the download continues.
                    return up.Download(u, (got, total) => { try { this.BeginInvoke(new Action<long, long>(OnProgress), got, total); } catch { } }, () => cancel, 30000);
                }
                catch (ObveMex.UpdateError ex) { return ex; }
            }, OnDone);
        }

        /// <summary>
        /// This starts at 0, so an early 0 % report is skipped and the connecting text stays until
        /// some progress shows.
        /// </summary>
        long lastShown;                     // последняя показанная процентная доля

        void OnProgress(long got, long total)
        {
            if (IsDisposed) return;
            if (total > 0)
            {
                // With 5 MB of 20 MB received, pct is 25. Min caps it at 100 if more bytes arrive
                // than the announced total.
                long pct = Math.Min(100, got * 100 / total);
                // A repeated percentage is not redrawn unless the download is complete, so the
                // final 100 % always shows.
                if (pct == lastShown && got < total) return;
                lastShown = pct;
                // The long cast keeps track.Width * pct from being done in int.
                fill.Width = (int)((long)track.Width * pct / 100L);
                detail.Text = "Скачано " + DlgKit.HumanSize(got) + " из " + DlgKit.HumanSize(total) + "  ·  " + pct + " %";
            }
            else
                detail.Text = "Скачано " + DlgKit.HumanSize(got);
        }

        void OnDone(object r)
        {
            busy = false;
            // Cancellation is checked first, so a download that finished just after the user
            // cancelled still ends as Cancel.
            if (cancel) { DialogResult = DialogResult.Cancel; Close(); return; }

            string path = r as string;
            if (path != null)
            {
                Path = path;
                DialogResult = DialogResult.OK;
                Close();
                return;
            }

            // Any non-string result ends the dialog with Abort, and Error holds the exception's
            // message or a generic text.
            Error = r is Exception ? ((Exception)r).Message : "Не удалось скачать обновление.";
            DialogResult = DialogResult.Abort;
            Close();
        }

        void RequestCancel()
        {
            // When nothing is running, cancelling closes at once. Otherwise it only sets the flag
            // and waits for OnDone to close the form.
            if (!busy) { DialogResult = DialogResult.Cancel; Close(); return; }
            cancel = true;
            cancelBtn.Enabled = false;
            cancelBtn.Text = "Отменяем…";
        }

        protected override void OnFormClosing(FormClosingEventArgs e)
        {
            // Closing during a download, for example from the title bar, becomes a cancel request
            // rather than an abrupt close.
            if (busy) { e.Cancel = true; RequestCancel(); return; }
            base.OnFormClosing(e);
        }
    }



}
