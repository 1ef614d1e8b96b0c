/*
 * Three modal dialogs: one pairs phones with a Telegram bot, one lists linked phones and removes
 * them, and one edits a quiet-hours time range. The pairing and phone-list dialogs send every
 * server call through the shared BoardLink on a thread-pool thread and hand the result back to the
 * UI thread with BeginInvoke. PhoneDialog passes that result as a string, either "ERR:" plus a
 * message or a value. Consent choices are saved through BoardLink static methods under
 * Store.Dir(). A pairing code becomes a bot link, a QR image and a 3-second poll that watches the
 * phone count grow. QuietDialog turns minute offsets into time pickers and returns the chosen
 * times as "HH:mm" strings.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Security.Cryptography;
using System.Threading;
using System.Windows.Forms;

namespace MyTaskTracker
{
    // Телефон-связь (@TrimBoard_bot): привязка по коду /start без паролей и регистрации.
    public class PhoneDialog : BaseDialog
    {
        private readonly BoardLink board;
        private Label lblStatus, lblCode, lblHint;
        private Button btnCode, btnOpen, btnTest, btnUnlink, btnPolicy, btnCopy;
        private PictureBox qrBox;
        private System.Windows.Forms.Timer poll;
        /// <summary>
        /// The phone count last read from the server, kept as the baseline for CheckLinked. It is
        /// -1 until a RefreshStatus call succeeds, and while it stays -1 a new phone is never
        /// reported.
        /// </summary>
        private int knownCount = -1;
        private CheckBox chkConsent, chkControl;
        /// <summary>
        /// The pairing code from board.Pair. It is null until GetCode succeeds, and OpenLink and
        /// CopyCode do nothing while it is empty.
        /// </summary>
        private string code;

        /// <summary>
        /// Builds the layout top to bottom by moving y down after each block. The checkboxes get
        /// their starting Checked values before their CheckedChanged handlers are attached, so
        /// building the form does not call SaveChoice.
        /// </summary>
        public PhoneDialog(BoardLink b)
            : base("Телефон: напоминания в Telegram", UI.S(400), UI.S(686))
        {
            board = b;
            int pad = UI.S(16), cw = ClientSize.Width - 2 * pad, y = UI.S(46);
            var info = UI.Lbl("Напоминания с галочкой «На телефоне» придут в Telegram-бот @TrimBoard_bot в нужную минуту, даже если компьютер выключен. Ставить приложение на телефон не нужно.", Theme.F(9f), Theme.Text, Theme.Bg, pad, y, cw, UI.S(64));
            info.TextAlign = ContentAlignment.TopLeft; Controls.Add(info); y += UI.S(72);
            lblStatus = UI.Lbl("Подключено телефонов: проверяю…", Theme.FB(9f), Theme.Muted, Theme.Bg, pad, y, cw, UI.S(20)); Controls.Add(lblStatus); y += UI.S(30);
            string dir = Store.Dir();
            bool consent = BoardLink.Consent(dir);
            // With no saved options, phone control counts as on. It is still shown checked only if
            // consent was given.
            bool isControl = BoardLink.HasOptions(dir) ? BoardLink.Control(dir) : true;
            chkConsent = new FlatCheck(); chkConsent.Text = "Согласен: названия и время напоминаний с отметкой «На телефоне» передаются на сервер ObveMex и в Telegram";
            chkControl = new FlatCheck(); chkControl.Text = "Управлять задачами и напоминаниями с телефона. На сервер передаются названия и описания всех задач и напоминаний; реквизиты и пароли — никогда";
            foreach (CheckBox cb in new CheckBox[] { chkConsent, chkControl }) { cb.Font = Theme.F(8.5f); cb.ForeColor = Theme.Text; cb.BackColor = Theme.Bg; cb.FlatStyle = FlatStyle.Flat; cb.AutoSize = false; cb.Cursor = Cursors.Hand; cb.TabStop = false; }
            chkConsent.SetBounds(pad, y, cw, UI.S(40)); chkConsent.Checked = consent;
            // Control makes sense only with consent, so without consent this box starts unchecked
            // and disabled.
            chkControl.SetBounds(pad, y + UI.S(44), cw, UI.S(54)); chkControl.Checked = isControl && consent; chkControl.Enabled = consent;
            Controls.Add(chkConsent); Controls.Add(chkControl);
            y += UI.S(100);
            btnPolicy = UI.Btn("Политика конфиденциальности", Theme.F(8.5f), Theme.Accent, Theme.Bg, pad, y, UI.S(220), UI.S(22));
            btnPolicy.TextAlign = ContentAlignment.MiddleLeft; btnPolicy.Padding = new Padding(UI.S(4), 0, 0, 0);
            btnPolicy.Click += delegate { try { System.Diagnostics.Process.Start("https://obvemex.example/policy/"); } catch { } };
            Controls.Add(btnPolicy);
            y += UI.S(30);
            btnCode = UI.Btn("Подключить телефон", Theme.FB(9f), Color.White, Theme.Accent, pad, y, cw, UI.S(32));
            btnCode.Enabled = consent;
            btnCode.Click += delegate { GetCode(); };
            Controls.Add(btnCode); y += UI.S(42);
            // Turning consent off clears and disables control and also disables pairing. Clearing
            // chkControl fires its own handler, so SaveChoice can run twice; both calls save the
            // same values.
            chkConsent.CheckedChanged += delegate { bool on = chkConsent.Checked; chkControl.Enabled = on; btnCode.Enabled = on; if (!on) chkControl.Checked = false; SaveChoice(); };
            chkControl.CheckedChanged += delegate { SaveChoice(); };
            lblCode = UI.Lbl("", Theme.Mono(20f), Theme.Text, Theme.Inset, pad, y, cw, UI.S(46));
            lblCode.TextAlign = ContentAlignment.MiddleCenter; lblCode.Visible = false;
            Controls.Add(lblCode);
            lblHint = UI.Lbl("", Theme.F(8.5f), Theme.Muted, Theme.Bg, pad, y, cw, UI.S(104));
            lblHint.TextAlign = ContentAlignment.TopLeft; Controls.Add(lblHint);
            qrBox = new PictureBox(); qrBox.BackColor = Color.White; qrBox.SizeMode = PictureBoxSizeMode.CenterImage;
            // Centres a square box horizontally inside the content width. It sits below the hint
            // label, whose top is at the same y.
            qrBox.SetBounds(pad + (cw - UI.S(150)) / 2, y + UI.S(110), UI.S(150), UI.S(150));
            qrBox.Visible = false;
            Controls.Add(qrBox);
            // Кнопки действий — под QR-кодом, чтобы его не перекрывали (окно выше на эту высоту).
            int by = y + UI.S(268);
            btnOpen = UI.Btn("Открыть Telegram здесь", Theme.F(9f), Theme.Accent, Theme.Head, pad, by, cw - UI.S(158), UI.S(28));
            btnOpen.Visible = false; btnOpen.Click += delegate { OpenLink(); }; Controls.Add(btnOpen);
            btnCopy = UI.Btn("Скопировать ссылку", Theme.F(9f), Theme.Text, Theme.Head, pad + cw - UI.S(150), by, UI.S(150), UI.S(28));
            btnCopy.Visible = false; btnCopy.Click += delegate { CopyCode(); }; Controls.Add(btnCopy);
            // Ticks run on the UI thread every 3000 ms, but only after GetCode starts the timer.
            // Closing the form stops and disposes the timer and the last QR bitmap, which ShowQr
            // does not dispose itself.
            poll = new System.Windows.Forms.Timer(); poll.Interval = 3000; poll.Tick += delegate { CheckLinked(); }; FormClosed += delegate { poll.Stop(); poll.Dispose(); if (qrBox.Image != null) qrBox.Image.Dispose(); };
            int by2 = ClientSize.Height - UI.S(44);
            btnTest = UI.Btn("Проверить связь", Theme.F(9f), Theme.Text, Theme.Head, pad, by2, UI.S(130), UI.S(30));
            btnTest.Click += delegate { Test(); }; Controls.Add(btnTest);
            btnUnlink = UI.Btn("Телефоны…", Theme.F(9f), Theme.Text, Theme.Head, pad + UI.S(138), by2, UI.S(120), UI.S(30));
            // Opens the phone list modally, then reloads the status, because phones may have been
            // removed in that dialog.
            btnUnlink.Click += delegate { using (var d = new PhonesDialog(board)) d.ShowDialog(this); RefreshStatus(); }; Controls.Add(btnUnlink);
            var btnClose = UI.Btn("Закрыть", Theme.F(9f), Theme.Muted, Theme.Head, ClientSize.Width - UI.S(98), by2, UI.S(85), UI.S(30));
            btnClose.Click += delegate { DialogResult = DialogResult.Cancel; Close(); }; Controls.Add(btnClose);
            CancelButton = btnClose;
            // The first status load waits until the window is shown, so the handle exists for the
            // BeginInvoke in RunBg.
            Shown += delegate { RefreshStatus(); };
        }

        /// <summary>
        /// Runs work on a thread-pool thread and turns any exception into an "ERR:" string. done
        /// always gets a string, and the callers check the prefix with StartsWith.
        /// </summary>
        private void RunBg(Func<string> work, Action<string> done)
        {
            ThreadPool.QueueUserWorkItem(delegate
            {
                string r;
                try { r = work(); } catch (Exception ex) { r = "ERR:" + ex.Message; }
                // BeginInvoke throws if the form's handle is gone, for example after the dialog
                // closed mid-request. The result is then dropped. Each done callback also checks
                // IsDisposed.
                try { BeginInvoke((Action)delegate { done(r); }); } catch { }
            });
        }

        // Согласие управлять задачами с телефона: сохраняется локально, и при отзыве
        // немедленно «гасится» сервер.
        private void SaveChoice()
        {
            // Control can never be saved as on without consent.
            bool consent = chkConsent.Checked, ctrl = consent && chkControl.Checked;
            // The old value is read before SaveOptions overwrites it. Only a change from on to off
            // should tell the server.
            bool wasCtrl = BoardLink.Control(Store.Dir());
            BoardLink.SaveOptions(Store.Dir(), consent, ctrl);
            // The server is only told to turn off control if a link exists. PushOff runs in the
            // background and its errors are ignored, so the local setting is saved either way.
            if (wasCtrl && !ctrl && BoardLink.Exists(Store.Dir()))
                ThreadPool.QueueUserWorkItem(delegate { try { string e; board.PushOff(out e); } catch { } });
        }

        private void RefreshStatus()
        {
            RunBg(
                delegate {
                    // Packs the result as "count|summary", for example "2|" plus whatever
                    // PhoneSummary returns for two names. A null list becomes "ERR:" plus the
                    // error text.
                    string err; var names = board.PhoneNames(out err);
                    return names != null ? names.Count + "|" + BoardLink.PhoneSummary(names) : "ERR:" + err;
                },
                delegate(string r)
                {
                    if (IsDisposed) return;
                    if (r.StartsWith("ERR:")) { lblStatus.Text = "Связи с сервером нет: " + r.Substring(4); lblStatus.ForeColor = Theme.Red; return; }
                    // Splits on the first '|'. The count part never contains one, so a '|' inside
                    // the summary stays in names.
                    int bar = r.IndexOf('|');
                    string cnt = r.Substring(0, bar), names = r.Substring(bar + 1);
                    // Saves the baseline that CheckLinked compares against.
                    knownCount = int.Parse(cnt);
                    lblStatus.Text = cnt == "0" ? "Телефон пока не подключён"
                        : "Подключено телефонов: " + cnt + " (" + names + ")";
                    lblStatus.ForeColor = cnt == "0" ? Theme.Orange : Theme.Green;
                    btnCode.Text = cnt == "0" ? "Подключить телефон" : "Подключить ещё один телефон";
                });
        }

        private void GetCode()
        {
            // Stays disabled until the pairing request returns, so one click makes one request.
            btnCode.Enabled = false;
            RunBg(
                delegate { string err; string c = board.Pair(out err); return c != null ? c : "ERR:" + err; },
                delegate(string r)
                {
                    if (IsDisposed) return;
                    btnCode.Enabled = true;
                    if (r.StartsWith("ERR:")) { lblHint.Text = r.Substring(4); lblHint.ForeColor = Theme.Red; return; }
                    code = r;
                    lblHint.ForeColor = Theme.Muted;
                    // If a tg: handler is registered, the link opens right away and the hint adds
                    // the desktop step.
                    bool desk = TelegramDesktopInstalled();
                    lblHint.Text = (desk ? "Telegram на этом компьютере открыт: нажмите «Старт», затем «Да».\n" : "")
                        + "Телефон рядом: наведите камеру на QR-код и нажмите «Старт», затем «Да».\nТелефон далеко: нажмите «Скопировать ссылку» и отправьте её владельцу телефона. Ссылка действует 24 часа.";
                    ShowQr();
                    btnOpen.Visible = true; btnCopy.Visible = true; btnCopy.Text = "Скопировать ссылку";
                    if (desk) OpenLink();
                    // Starts watching for the new phone only once a code exists. Each later
                    // GetCode call starts the same timer again.
                    poll.Start();
                });
        }

        /// <summary>
        /// The code is added to the query string as it is, with no encoding.
        /// </summary>
        private string Link() { return "https://t.me/TrimBoard_bot?start=" + code; }

        // Telegram-приложение на этом компьютере само подхватит ссылку → сразу привязка.
        private static bool TelegramDesktopInstalled()
        {
            try
            {
                // Checks whether a handler for the tg: URL scheme is registered under
                // HKEY_CLASSES_ROOT. Any registry error counts as not installed.
                using (var k = Microsoft.Win32.Registry.ClassesRoot.OpenSubKey(@"tg\shell\open\command"))
                    return k != null;
            }
            catch { return false; }
        }

        private void ShowQr()
        {
            // Ссылка на бот с кодом: читается любой камерой.
            bool[,] m = QrCode.Encode(Link());
            if (m == null) return;
            // n is the module count and q is a 4-module quiet border. The module size s fits n+2q
            // modules into UI.S(150) and is never smaller than 2. For example, if UI.S(150) gives
            // 150 and n is 25, then s = 150/33 = 4 and the bitmap is 33·4 = 132 px square, which
            // CenterImage centres in the box.
            int n = m.GetLength(0), q = 4, s = Math.Max(2, UI.S(150) / (n + 2 * q));
            int pix = (n + 2 * q) * s;
            var bmp = new Bitmap(pix, pix);
            // Disposes the image from any earlier code before the new one replaces it.
            if (qrBox.Image != null) qrBox.Image.Dispose();
            using (Graphics g = Graphics.FromImage(bmp))
            {
                g.Clear(Color.White);
                // Paints each dark module as an s×s square shifted by the quiet border. The matrix
                // is indexed [column, row].
                using (var br = new SolidBrush(Color.Black))
                    for (int r = 0; r < n; r++)
                        for (int c = 0; c < n; c++)
                            if (m[c, r]) g.FillRectangle(br, (c + q) * s, (r + q) * s, s, s);
            }
            qrBox.Image = bmp; qrBox.Visible = true;
        }

        private void OpenLink() { if (string.IsNullOrEmpty(code)) return; try { System.Diagnostics.Process.Start(Link()); } catch { } }

        private void CopyCode()
        {
            if (string.IsNullOrEmpty(code)) return;
            // Clipboard access can fail, for example when another process holds the clipboard. The
            // button text reports the outcome, and the next GetCode resets it.
            try { Clipboard.SetText(Link()); btnCopy.Text = "Скопировано ✓"; }
            catch { btnCopy.Text = "Не удалось скопировать"; }
        }

        // Пока диалог открыт — ждём в фоне, когда код подтвержден.
        private void CheckLinked()
        {
            // The timer can still tick after disposal, so it is stopped here instead of queuing
            // more work.
            if (IsDisposed) { poll.Stop(); return; }
            RunBg(
                delegate {
                    string err; var names = board.PhoneNames(out err);
                    return names != null ? names.Count + "|" + BoardLink.PhoneSummary(names) : "ERR:" + err;
                },
                delegate(string r)
                {
                    // Errors are ignored while polling, so a brief outage simply waits for the
                    // next tick.
                    if (IsDisposed || r.StartsWith("ERR:")) return;
                    int bar = r.IndexOf(Convert.ToChar('|'));
                    int cnt = int.Parse(r.Substring(0, bar));
                    // A link counts only as growth over a known baseline. For example, with
                    // knownCount 1 and a reply of "2|…", the poll stops, the baseline becomes 2
                    // and the pairing controls are hidden.
                    if (knownCount >= 0 && cnt > knownCount)
                    {
                        poll.Stop();
                        knownCount = cnt;
                        lblHint.ForeColor = Theme.Green;
                        lblHint.Text = "✅ Телефон подключён: " + r.Substring(bar + 1) + ". Теперь бот работает полностью — откройте его в Telegram и нажмите /menu.";
                        lblCode.Visible = false; btnOpen.Visible = false; btnCopy.Visible = false; qrBox.Visible = false;
                        // Updates the status line and button text for the new count.
                        RefreshStatus();
                    }
                });
        }

        private void Test()
        {
            btnTest.Enabled = false;
            // The button stays disabled until the test message request finishes, and the outcome
            // is shown in the hint label.
            RunBg(
                delegate { string err; return board.Test(out err) ? "OK" : "ERR:" + err; },
                delegate(string r)
                {
                    if (IsDisposed) return;
                    btnTest.Enabled = true;
                    if (r == "OK") { lblHint.ForeColor = Theme.Green; lblHint.Text = "Проверочное сообщение отправлено — посмотрите телефон."; }
                    else { lblHint.ForeColor = Theme.Red; lblHint.Text = r.Substring(4); }
                });
        }

        private void Unlink()
        {
            using (var c = new ConfirmDialog("Отключить все телефоны? Напоминания перестанут приходить в Telegram."))
                if (c.ShowDialog(this) != DialogResult.OK) return;
            RunBg(
                delegate { string err; return board.Unlink(out err) ? "OK" : "ERR:" + err; },
                delegate(string r)
                {
                    if (IsDisposed) return;
                    if (r == "OK") { lblHint.ForeColor = Theme.Green; lblHint.Text = "Все телефоны отключены."; lblCode.Visible = false; btnOpen.Visible = false; RefreshStatus(); }
                    else { lblHint.ForeColor = Theme.Red; lblHint.Text = r.Substring(4); }
                });
        }
    }

    // Управление списком подключённых телефонов: увидеть, что подключено, и убрать лишний.
    public class PhonesDialog : BaseDialog
    {
        private readonly BoardLink board;
        private Label lblState;
        /// <summary>
        /// Holds the controls Build creates, so the next Build can remove and dispose them.
        /// lblState is kept and only changed.
        /// </summary>
        private readonly List<Control> dyn = new List<Control>();

        public PhonesDialog(BoardLink b)
            : base("Подключённые телефоны", UI.S(380), UI.S(200))
        {
            board = b;
            lblState = UI.Lbl("Загружаю список…", Theme.F(9f), Theme.Muted, Theme.Bg, UI.S(16), UI.S(50), ClientSize.Width - UI.S(32), UI.S(22));
            Controls.Add(lblState);
            // Loads the list only after the window is shown, so the BeginInvoke in Reload has a
            // handle.
            Shown += delegate { Reload(); };
        }

        private void Reload()
        {
            // PhoneList runs on a thread-pool thread and Build runs on the UI thread. If the form
            // has closed, the result is skipped.
            ThreadPool.QueueUserWorkItem(delegate
            {
                string err;
                var list = board.PhoneList(out err);
                try { BeginInvoke((Action)delegate { if (!IsDisposed) Build(list, err); }); } catch { }
            });
        }

        private void Build(List<KeyValuePair<long, string>> list, string err)
        {
            // Each Build starts from a clean slate, so repeated reloads after an unlink do not
            // stack rows.
            foreach (var c in dyn) { Controls.Remove(c); c.Dispose(); }
            dyn.Clear();
            // Width comes from the fixed UI.S(380), not ClientSize, because ClientSize is reset at
            // the end of Build.
            int pad = UI.S(16), cw = UI.S(380) - 2 * pad, y = UI.S(50);
            if (list == null)
            {
                lblState.Text = "Связи с сервером нет: " + err;
                lblState.ForeColor = Theme.Red;
            }
            else if (list.Count == 0)
            {
                lblState.Text = "Телефонов нет. Чтобы подключить, нажмите на строку «Телефон» в окне программы.";
                lblState.ForeColor = Theme.Orange;
                lblState.Height = UI.S(40);
                y += UI.S(46);
            }
            else
            {
                lblState.Text = "Подключено: " + list.Count + ". Отключённый телефон перестанет получать напоминания.";
                lblState.ForeColor = Theme.Green;
                lblState.Height = UI.S(36);
                y += UI.S(42);
                // Each row is a name label plus its own button. With two phones the bottom buttons
                // start at UI.S(50)+UI.S(42)+2·UI.S(36)+UI.S(8).
                foreach (var kv in list)
                {
                    // The loop locals give each button's handler its own id and name.
                    long id = kv.Key;
                    string name = string.IsNullOrEmpty(kv.Value) ? "Телефон без имени" : kv.Value;
                    var nm = UI.Lbl(name, Theme.F(9.5f), Theme.Text, Theme.Inset, pad, y, cw - UI.S(110), UI.S(30));
                    nm.TextAlign = ContentAlignment.MiddleLeft;
                    nm.Padding = new Padding(UI.S(8), 0, 0, 0);
                    nm.AutoEllipsis = true;
                    var del = UI.Btn("Отключить", Theme.F(9f), Theme.Red, Theme.Head, pad + cw - UI.S(104), y, UI.S(104), UI.S(30));
                    del.Click += delegate { UnlinkOne(id, name); };
                    Controls.Add(nm); Controls.Add(del);
                    dyn.Add(nm); dyn.Add(del);
                    y += UI.S(36);
                }
            }
            y += UI.S(8);
            var delAll = UI.Btn("Отключить все", Theme.F(9f), Theme.Red, Theme.Head, pad, y, UI.S(130), UI.S(30));
            // "Remove all" can be clicked only when the server returned at least one phone.
            delAll.Enabled = list != null && list.Count > 0;
            delAll.Click += delegate { UnlinkAll(); };
            var close = UI.Btn("Закрыть", Theme.F(9f), Theme.Muted, Theme.Head, UI.S(380) - pad - UI.S(95), y, UI.S(95), UI.S(30));
            close.Click += delegate { DialogResult = DialogResult.Cancel; Close(); };
            Controls.Add(delAll); Controls.Add(close);
            dyn.Add(delAll); dyn.Add(close);
            // The previous close button was disposed above, so Escape must point to the new one.
            CancelButton = close;
            // The window height grows or shrinks with the row count, so the bottom buttons stay
            // visible.
            ClientSize = new Size(UI.S(380), y + UI.S(46));
        }

        private void UnlinkOne(long id, string name)
        {
            using (var c = new ConfirmDialog("Отключить телефон «" + name + "»? Остальные телефоны останутся подключёнными."))
                if (c.ShowDialog(this) != DialogResult.OK) return;
            // The status line shows progress while the request runs. On failure it shows the
            // server error, and on success Reload rebuilds the list.
            lblState.Text = "Отключаю…";
            lblState.ForeColor = Theme.Muted;
            ThreadPool.QueueUserWorkItem(delegate
            {
                string err; bool ok = board.UnlinkOne(id, out err);
                try
                {
                    BeginInvoke((Action)delegate
                    {
                        if (IsDisposed) return;
                        if (!ok) { lblState.Text = err; lblState.ForeColor = Theme.Red; return; }
                        Reload();
                    });
                }
                catch { }
            });
        }

        private void UnlinkAll()
        {
            using (var c = new ConfirmDialog("Отключить все телефоны? Напоминания перестанут приходить в Telegram."))
                if (c.ShowDialog(this) != DialogResult.OK) return;
            lblState.Text = "Отключаю…";
            lblState.ForeColor = Theme.Muted;
            ThreadPool.QueueUserWorkItem(delegate
            {
                // Uses the same board.Unlink as PhoneDialog, then refreshes this list from the
                // server instead of editing it locally.
                string err; bool ok = board.Unlink(out err);
                try
                {
                    BeginInvoke((Action)delegate
                    {
                        if (IsDisposed) return;
                        if (!ok) { lblState.Text = err; lblState.ForeColor = Theme.Red; return; }
                        Reload();
                    });
                }
                catch { }
            });
        }
    }

    public class QuietDialog : BaseDialog
    {
        private FlatCheck chk;
        private DateTimePicker dpFrom, dpTo;
        /// <summary>
        /// These results are set only when OK is pressed. The times are "HH:mm" strings, not the
        /// minute counts the dialog was given.
        /// </summary>
        public bool ROn; public string RFrom, RTo;

        public QuietDialog(Quiet q)
            : base("Тихие часы", UI.S(360), UI.S(250))
        {
            int pad = UI.S(14), cw = ClientSize.Width - 2 * pad, y = UI.S(46);
            var info = UI.Lbl("В это время повторяющиеся напоминания (например, «каждый час») не звучат и не показываются в окне. Разовые напоминания работают всегда.", Theme.F(9f), Theme.Text, Theme.Bg, pad, y, cw, UI.S(52));
            info.TextAlign = ContentAlignment.TopLeft; Controls.Add(info);
            y += UI.S(60);
            chk = new FlatCheck();
            chk.Text = "Включить тихие часы";
            chk.Font = Theme.F(9f); chk.ForeColor = Theme.Text; chk.BackColor = Theme.Bg; chk.FlatStyle = FlatStyle.Flat;
            chk.SetBounds(pad, y, cw, UI.S(22)); chk.Checked = q.On; Controls.Add(chk);
            y += UI.S(32);
            int half = (cw - UI.S(16)) / 2;
            Controls.Add(Cap("С", pad, y, half));
            Controls.Add(Cap("До", pad + half + UI.S(16), y, half));
            y += UI.S(18);
            dpFrom = TimePicker(pad, y, half, q.FromMin);
            dpTo = TimePicker(pad + half + UI.S(16), y, half, q.ToMin);
            Controls.Add(dpFrom); Controls.Add(dpTo);
            int by = ClientSize.Height - UI.S(44);
            // On OK, copies the checkbox and both picker times into the public fields before
            // closing, so the caller reads them after an OK result.
            AddOkCancel(by, delegate { ROn = chk.Checked; RFrom = dpFrom.Value.ToString("HH:mm"); RTo = dpTo.Value.ToString("HH:mm"); DialogResult = DialogResult.OK; Close(); });
        }

        private static DateTimePicker TimePicker(int x, int y, int w, int minutes)
        {
            var dp = new DateTimePicker();
            dp.Format = DateTimePickerFormat.Custom; dp.CustomFormat = "HH:mm"; dp.ShowUpDown = true;
            dp.Font = Theme.F(9.5f);
            dp.SetBounds(x, y, w, UI.S(24));
            // minutes counts from midnight. For example, 1350 shows 22:30. A value of 1440 or more
            // moves to the next day, but the picker still shows only the time of day.
            dp.Value = DateTime.Today.AddMinutes(minutes);
            return dp;
        }
    }
}
