/*
 * Runs a borderless window that lives in the tray and lists task groups, reminders and blocks of
 * stored values. Changes are saved with Store.Save, and Render then rebuilds the whole list. The
 * constructor loads or creates the data and builds the header, the bars and a viewport with a
 * hand-made scrollbar. It also adds a wheel message filter and starts a 20-second timer that
 * drives reminder checks and the background phone exchange. Render discards the list controls and
 * recreates them top to bottom, recording drop zones that the press-and-drag handlers use to
 * reorder items on release. Adding and editing actions call the license controller's edit check
 * first.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Windows.Forms;
using Microsoft.Win32;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using System.Linq;
using ObveMex;

namespace MyTaskTracker
{
    /// <summary>
    /// The form has no frame and no taskbar button, so the tray icon is the way back once it is
    /// hidden. OnFormClosing turns a user close into a hide, and only RealExit ends the
    /// application.
    /// </summary>
    public class MainForm : Form
    {
        /// <summary>
        /// Per-user autostart key, read by AutoStartOn and written by SetAutoStart. RunName is the
        /// value name there and is also the window text and the header title.
        /// </summary>
        const string RunKey = @"Software\Microsoft\Windows\CurrentVersion\Run";
        const string RunName = "TrimBoard";
        /// <summary>
        /// Sent to the viewport by Render with 0 and then 1, so the rebuild of many child controls
        /// paints once at the end instead of flickering.
        /// </summary>
        const int WM_SETREDRAW = 0x000B;
        AppData data;
        /// <summary>
        /// content is a child of viewport and is scrolled by moving its Top to -scrollY. track and
        /// thumb are a custom scrollbar laid over the right edge of viewport.
        /// </summary>
        Panel header, bar, content, viewport, track, thumb;
        /// <summary>
        /// contentH is the real height of the rendered list, and content itself may be taller to
        /// fill the viewport. UpdateScroll clamps scrollY to the range 0..contentH - viewport
        /// height.
        /// </summary>
        int scrollY, contentH;
        /// <summary>
        /// Set on thumb MouseDown: the screen Y of the cursor and the scrollY at that moment, so
        /// MouseMove can compute an absolute offset from the grab point.
        /// </summary>
        bool thumbDrag; int thumbGrabY, thumbGrabScroll;
        Label toastLbl;
        System.Windows.Forms.Timer toastTimer, remTimer;
        NotifyIcon tray;
        ToolTip tip;
        CheckBox pinChk;
        /// <summary>
        /// Ids of secret values currently shown in clear text. The set is only held in memory, so
        /// after a restart every secret is masked again.
        /// </summary>
        HashSet<string> revealed = new HashSet<string>();
        Icon appIcon;
        LicenseController lic;
        Panel notice;
        Button moreBtn;

        /// <summary>
        /// Status button for the phone link, placed between the header and the pin bar. BuildBar
        /// creates it, and Restyle disposes it before BuildBar runs again.
        /// </summary>
        Button phoneBar;

        /// <summary>
        /// One drop target recorded by Render. Y is the content-relative top where the drop line is
        /// drawn. Index is the insertion position in the owner's list. Owner is the task or data
        /// group for item zones and null for group and reminder zones.
        /// </summary>
        class Zone
        {
            public string Kind;        // "task", "rem", "tgroup", "dgroup", "ditem"
            public object Owner;
            public int Index;
            public int Y;
        }
        /// <summary>
        /// Cleared and refilled in top-to-bottom order on every Render, so it always describes the
        /// controls on screen.
        /// </summary>
        List<Zone> zones = new List<Zone>();
        Panel dropLine;
        /// <summary>
        /// dragKind is non-null from a left press on a draggable control until its release.
        /// dragActive turns true only after the pointer has moved 5 scaled pixels from dragStart.
        /// </summary>
        string dragKind;
        object dragOwner, dragItem;
        bool dragActive;
        Point dragStart;

        public MainForm()
        {
            data = Store.Load();
            if (data == null) data = AppData.Fresh();
            // The theme is applied before any control is created, because every builder reads
            // Theme colors and fonts at construction time.
            Theme.Apply(data.ThemeId);
            // Runs before the license controller and the UI exist, so seeding only touches data
            // and the store.
            Seed();

            // The callback lets the license controller shut the program down through RealExit,
            // which also stops the controller and removes the tray icon.
            lic = new LicenseController(this, delegate { RealExit(); });
            lic.Changed += delegate { OnLicenseChanged(); };
            tip = new ToolTip(); tip.InitialDelay = 350;

            FormBorderStyle = FormBorderStyle.None;
            ShowInTaskbar = false;
            BackColor = Theme.Bg;
            // KeyPreview lets the form see Escape first whichever child has focus, so the KeyDown
            // handler below can hide the window from anywhere.
            KeyPreview = true;

            Text = RunName;
            MinimumSize = new Size(UI.S(260), UI.S(180));
            Padding = new Padding(UI.S(4), 0, UI.S(4), UI.S(5));
            // A stored width or height of zero or less falls back to the defaults of 340 by 560
            // scaled pixels.
            int w = data.W > 0 ? data.W : UI.S(340);
            int h = data.H > 0 ? data.H : UI.S(560);
            Size = new Size(w, h);
            var wa = Screen.PrimaryScreen.WorkingArea;
            StartPosition = FormStartPosition.Manual;
            // int.MinValue in data.X is taken as no saved position. A saved spot is also dropped
            // when too little of the window would be on the primary work area. For example, with a
            // 0..1920 wide area and w = 340, X is accepted from -300 to 1880. Otherwise the window
            // goes 12 scaled pixels in from the top-right corner.
            if (data.X == int.MinValue || data.X < wa.Left - w + 40 || data.X > wa.Right - 40 ||
                data.Y < wa.Top - 10 || data.Y > wa.Bottom - 40)
                Location = new Point(wa.Right - w - UI.S(12), wa.Top + UI.S(12));
            else Location = new Point(data.X, data.Y);

            TopMost = data.TopMost;
            // Uses the executable's own icon for the form and the tray, and falls back to the
            // generic application icon if extraction throws.
            try { appIcon = Icon.ExtractAssociatedIcon(Application.ExecutablePath); }
            catch { appIcon = SystemIcons.Application; }
            Icon = appIcon;

            // BuildBar also creates phoneBar. Layout_ positions phoneBar without a null check, so
            // these builders must run before the first Layout_.
            BuildHeader();
            BuildBar();
            BuildNotice();
            viewport = new Panel { BackColor = Theme.Bg };
            Controls.Add(viewport);
            content = new Panel { BackColor = Theme.Bg, Location = new Point(0, 0) };
            viewport.Controls.Add(content);

            track = new Panel { BackColor = Theme.Bg, Visible = false };
            viewport.Controls.Add(track);
            track.BringToFront();
            // The thumb is a plain panel inside track. Drag handling uses screen cursor positions,
            // which keeps it stable while the thumb itself moves under the mouse.
            thumb = new Panel { BackColor = Theme.Hover, Cursor = Cursors.Hand };
            thumb.MouseDown += delegate(object s, MouseEventArgs e)
            {
                thumbDrag = true; thumbGrabY = Cursor.Position.Y; thumbGrabScroll = scrollY;
                thumb.BackColor = Theme.Accent;
            };
            // Maps pointer travel to content travel by the ratio of scrollable content to free
            // track. For example, contentH 1000, viewport 400 and thumb 160 give span 600 and run
            // 240. Dragging 40 px then scrolls by 40*600/240 = 100 from the grab offset. The long
            // cast keeps the product from overflowing.
            thumb.MouseMove += delegate(object s, MouseEventArgs e)
            {
                if (!thumbDrag) return;
                int view = viewport.Height, th = thumb.Height;
                int span = contentH - view, run = view - th;
                if (span <= 0 || run <= 0) return;
                int dy = Cursor.Position.Y - thumbGrabY;
                scrollY = thumbGrabScroll + (int)((long)dy * span / run);
                UpdateScroll();
            };
            thumb.MouseUp += delegate(object s, MouseEventArgs e) { thumbDrag = false; thumb.BackColor = Theme.Hover; };
            track.Controls.Add(thumb);

            // Thin accent line shown during a drag at the nearest zone. It lives on viewport
            // rather than content, so Render clearing content does not dispose it.
            dropLine = new Panel { BackColor = Theme.Accent, Visible = false };
            viewport.Controls.Add(dropLine);
            dropLine.BringToFront();

            // The filter sees wheel messages for the whole application before any control. Wheel
            // input over the viewport scrolls the list even when a child under the pointer has no
            // scrolling of its own.
            Application.AddMessageFilter(new WheelFilter(this));

            // The toast is a child of the form, not of content, so it keeps its place at the
            // bottom centre whatever the scroll offset.
            toastLbl = UI.Lbl("", Theme.F(8.5f), Color.White, Theme.Accent,
                0, 0, UI.S(180), UI.S(24));
            toastLbl.TextAlign = ContentAlignment.MiddleCenter;
            toastLbl.Visible = false;
            Controls.Add(toastLbl);
            toastLbl.BringToFront();
            // Toast restarts this timer, so a new message gets a full 1.4 seconds before the tick
            // hides the label.
            toastTimer = new System.Windows.Forms.Timer(); toastTimer.Interval = 1400;
            toastTimer.Tick += delegate { toastTimer.Stop(); toastLbl.Visible = false; };

            // Every 20 seconds: first reminder firing, then the phone link work, both on the UI
            // thread. They use their own throttles for network calls.
            remTimer = new System.Windows.Forms.Timer(); remTimer.Interval = 20000;
            remTimer.Tick += delegate { CheckReminders(); PhoneTick(); };
            remTimer.Start();

            BuildTray();
            // Layout_ sets the content width that Render reads, so it runs first. lic.Start comes
            // last, after every control its Changed handler could restyle exists.
            Layout_();
            Render();
            lic.Start();

            // Resizing relayouts and rerenders because card widths and text wrapping depend on
            // content.Width. The position is saved only at the end of a resize.
            Resize += delegate { Layout_(); Render(); };
            ResizeEnd += delegate { SavePos(); };

            KeyDown += delegate(object s, KeyEventArgs e)
            {
                if (e.KeyCode == Keys.Escape) HideToTray();
            };
        }

        /// <summary>
        /// Runs once per data file: the Seeded flags are set together on first start. Sample
        /// entries are added only if the matching list is empty, and the store is written only in
        /// that case.
        /// </summary>
        void Seed()
        {
            bool ch = false;
            if (!data.Seeded)
            {
                data.Seeded = true;
                data.SeededPersonal = true; data.SeededGroups = true;
                data.SeededIpBank = true; data.SecretsMasked = true;
                ch = true;
                if (data.Groups.Count == 0)
                    AddGroup("Мои задачи", new[] { "Разобрать почту", "Подготовить отчёт" });
                if (data.DataGroups.Count == 0)
                {
                    // EnsureGroup is given the data and a group name and returns the group that
                    // AddCred fills with placeholder fields. The third entry is flagged secret, so
                    // it shows masked.
                    var g = Store.EnsureGroup(data, "Реквизиты (пример)", false);
                    AddCred(g, "ИНН", "0000000000", false);
                    AddCred(g, "Расчётный счёт", "00000000000000000000", false);
                    AddCred(g, "Пароль (пример)", "замените-меня", true);
                }
            }
            if (ch) Store.Save(data);
        }

        /// <summary>
        /// Builds a task group with a new id for the group and for each title. Every task starts as
        /// status new with an empty description.
        /// </summary>
        void AddGroup(string name, string[] titles)
        {
            var g = new TaskGroup { Id = UI.NewId(), Name = name,
                Tasks = new List<TaskItem>() };
            foreach (var t in titles)
                g.Tasks.Add(new TaskItem { Id = UI.NewId(), Title = t, Desc = "", Status = "new" });
            data.Groups.Add(g);
        }
        void AddCred(DataGroup grp, string name, string val, bool secret)
        {
            grp.Items.Add(new CredItem { Id = UI.NewId(),
                Name = name, Value = val, Secret = secret });
        }

        /// <summary>
        /// Position and size are stored only in the normal state, so minimized or maximized bounds
        /// never overwrite the last real window placement.
        /// </summary>
        void SavePos()
        {
            if (WindowState != FormWindowState.Normal) return;
            data.X = Location.X; data.Y = Location.Y;
            data.W = Width; data.H = Height;
            Store.Save(data);
        }

        /// <summary>
        /// Autostart counts as on when the run value exists at all, whatever path it holds. A
        /// registry error reads as off.
        /// </summary>
        static bool AutoStartOn()
        {
            try
            {
                using (var k = Registry.CurrentUser.OpenSubKey(RunKey, false))
                    return k != null && k.GetValue(RunName) != null;
            }
            catch { return false; }
        }
        /// <summary>
        /// Writes the executable path in quotes so paths with spaces start correctly. Turning it
        /// off deletes the value only if present. Errors are swallowed and the menu just shows the
        /// state read next time.
        /// </summary>
        static void SetAutoStart(bool on)
        {
            try
            {
                using (var k = Registry.CurrentUser.OpenSubKey(RunKey, true))
                {
                    if (k == null) return;
                    if (on) k.SetValue(RunName, "\"" + Application.ExecutablePath + "\"");
                    else if (k.GetValue(RunName) != null) k.DeleteValue(RunName, false);
                }
            }
            catch { }
        }

        /// <summary>
        /// Saves the choice and then restyles. Restyle must follow Theme.Apply because it rebuilds
        /// controls from the new colors.
        /// </summary>
        void SetTheme(string id)
        {
            data.ThemeId = id;
            Theme.Apply(id);
            Store.Save(data);
            Restyle();
        }
        /// <summary>
        /// Header, bars and notice bake theme colors and license state into their controls when
        /// built, so they are disposed and rebuilt rather than recoloured. Panels that persist are
        /// just recoloured. Layout_ and Render then place everything and recreate the list in the
        /// new colors.
        /// </summary>
        void Restyle()
        {
            SuspendLayout();
            BackColor = Theme.Bg;
            Controls.Remove(header); header.Dispose();
            Controls.Remove(bar); bar.Dispose(); if (phoneBar != null)
            { Controls.Remove(phoneBar); phoneBar.Dispose(); phoneBar = null; }
            Controls.Remove(notice); notice.Dispose();
            BuildHeader();
            BuildBar();
            BuildNotice();
            viewport.BackColor = Theme.Bg;
            content.BackColor = Theme.Bg;
            track.BackColor = Theme.Bg;
            thumb.BackColor = Theme.Hover;
            if (dropLine != null) dropLine.BackColor = Theme.Accent;
            toastLbl.BackColor = Theme.Accent;
            toastLbl.BringToFront();
            Layout_();
            Render();
            ResumeLayout();
            Invalidate(true);
        }

        /// <summary>
        /// Builds one checked-state menu item per theme, marking the one whose id matches the saved
        /// ThemeId. pp holds the current theme for its click handler.
        /// </summary>
        ToolStripMenuItem[] ThemeItems()
        {
            List<ToolStripMenuItem> list = new List<ToolStripMenuItem>();
            foreach (var p in Theme.All)
            {
                var pp = p;
                var mi = new ToolStripMenuItem(p.Name + (p.Dark ? "  ·  тёмная" : "  ·  светлая"));
                mi.Checked = data.ThemeId == p.Id;
                mi.ForeColor = Theme.Text;
                mi.Click += delegate { SetTheme(pp.Id); };
                list.Add(mi);
            }
            return list.ToArray();
        }
        /// <summary>
        /// Every popup menu is created through this so it uses the theme's header and text colors
        /// and hides the image margin.
        /// </summary>
        ContextMenuStrip NewMenu()
        {
            return new ContextMenuStrip { Renderer = new ToolStripProfessionalRenderer(new MenuColors()),
                BackColor = Theme.Head, ForeColor = Theme.Text, Font = Theme.F(9f), ShowImageMargin = false };
        }

        /// <summary>
        /// Buttons are created at (0,0) and given Names. Layout_ later finds them by Name and pins
        /// them right to left at 32-pixel steps, so a new header button needs a matching case
        /// there.
        /// </summary>
        void BuildHeader()
        {
            header = new Panel { BackColor = Theme.Head };
            Controls.Add(header);
            Label title = UI.Lbl(RunName, Theme.FB(9.5f), Theme.Text, Theme.Head, UI.S(10), 0,
                UI.S(150), UI.S(34));
            title.Name = "title";
            title.AutoEllipsis = true;
            tip.SetToolTip(title, AppInfo.NameVersion); header.Controls.Add(title);
            // The more button turns green while the license controller reports a pending update.
            // Restyle rebuilds the header to refresh this color.
            moreBtn = UI.Btn(Icons.More, Theme.Ico(9f),
                lic.PendingUpdate != null ? Theme.Green : Theme.Muted, Theme.Head, 0, 0,
                UI.S(30), UI.S(28));
            moreBtn.Name = "more";
            var mb = moreBtn;
            mb.Click += delegate
            {
                var m = NewMenu(); FillAppMenu(m.Items);
                m.Show(mb, new Point(0, mb.Height));
            };
            tip.SetToolTip(moreBtn, lic.PendingUpdate != null ?
                "Доступно обновление " + lic.PendingUpdate.Version :
                "Лицензия, обновления, о программе");
            header.Controls.Add(moreBtn);
            Button pal = UI.Btn(Icons.Color, Theme.Ico(9f), Theme.Muted, Theme.Head, 0, 0,
                UI.S(30), UI.S(28));
            pal.Name = "pal";
            pal.Click += delegate
            {
                var m = NewMenu();
                m.Items.Add(new ToolStripMenuItem("Тема оформления") { Enabled = false,
                    ForeColor = Theme.Muted });
                m.Items.Add(new ToolStripSeparator());
                m.Items.AddRange(ThemeItems());
                m.Show(pal, new Point(0, pal.Height));
            };
            tip.SetToolTip(pal, "Тема оформления");
            header.Controls.Add(pal);

            Button arch = UI.Btn(Icons.Archive, Theme.Ico(9f), Theme.Muted, Theme.Head, 0, 0, UI.S(30), UI.S(28));
            arch.Name = "arch";
            arch.Click += delegate { ShowArchive(); };
            tip.SetToolTip(arch, "Архив задач");
            header.Controls.Add(arch);
            Button min = UI.Btn(Icons.Min, Theme.Ico(8f), Theme.Muted, Theme.Head, 0, 0, UI.S(30), UI.S(28));
            min.Name = "min";
            min.Click += delegate { HideToTray(); };
            tip.SetToolTip(min, "Свернуть в трей"); header.Controls.Add(min);
            Button close = UI.Btn(Icons.Close, Theme.Ico(8f), Theme.Muted, Theme.Head, 0, 0, UI.S(30), UI.S(28));
            close.Name = "close";
            close.FlatAppearance.MouseOverBackColor = Theme.Red;
            close.Click += delegate { HideToTray(); };
            tip.SetToolTip(close, "Скрыть (программа останется в трее)"); header.Controls.Add(close);

            // A left press on the header or title releases mouse capture and passes a message to
            // the form's own handle. Releasing the button on either then saves the new position.
            MouseEventHandler drag = delegate(object s, MouseEventArgs e)
            {
                if (e.Button == MouseButtons.Left)
                {
                    UI.ReleaseCapture();
                    UI.SendMessage(Handle, 0xA1, 2, 0);
                }
            };
            header.MouseDown += drag; title.MouseDown += drag;
            header.MouseUp += delegate { SavePos(); };
            title.MouseUp += delegate { SavePos(); };
        }

        /// <summary>
        /// Width 10 is only a placeholder: Layout_ sets the real bounds. UpdatePhoneBar fills in
        /// the text straight away.
        /// </summary>
        void BuildPhoneBar()
        {
            phoneBar = UI.Btn("", Theme.F(8.5f), Theme.Orange, Theme.Head, 0, 0, 10, UI.S(24));
            phoneBar.TextAlign = ContentAlignment.MiddleLeft;
            phoneBar.Padding = new Padding(UI.S(8), 0, UI.S(6), 0); phoneBar.AutoEllipsis = true;
            phoneBar.Click += delegate { ShowPhoneDialog(); };
            Controls.Add(phoneBar);
            UpdatePhoneBar();
        }

        /// <summary>
        /// The states are checked in order: no local link file, then a list not yet fetched (null),
        /// then an empty list, then linked phones. Only the null case shows the checking text.
        /// </summary>
        void UpdatePhoneBar()
        {
            if (phoneBar == null) return;
            string txt; Color col;
            if (!BoardLink.Exists(Store.Dir()))
            { txt = "Телефон не привязан — привязать…"; col = Theme.Orange; }
            else if (phoneNames == null)
            { txt = "Телефон: проверяю связь…"; col = Theme.Muted; }
            else if (phoneNames.Count == 0)
            { txt = "Телефон не привязан — привязать…"; col = Theme.Orange; }
            else
            {
                string summary = BoardLink.PhoneSummary(phoneNames);
                txt = phoneNames.Count == 1 ? "● Телефон: " + summary
                    : "● Телефонов " + phoneNames.Count + ": " + summary;
                // Long summaries are cut to 35 characters plus an ellipsis, 36 in all, so the bar
                // stays on one line.
                if (txt.Length > 36) txt = txt.Substring(0, 35) + "…";
                col = Theme.Green;
            }
            phoneBar.Text = txt;
            phoneBar.ForeColor = col;
        }

        /// <summary>
        /// pinChk is created checked from data.TopMost before its CheckedChanged handler is
        /// attached, so building the bar does not trigger a save.
        /// </summary>
        void BuildBar()
        {
            bar = new Panel { BackColor = Theme.Bg };
            Controls.Add(bar);
            BuildPhoneBar();
            pinChk = new FlatCheck();
            pinChk.TabStop = false;
            pinChk.Text = "Поверх других окон"; pinChk.Font = Theme.F(8.5f);
            pinChk.BackColor = Theme.Bg; pinChk.FlatStyle = FlatStyle.Flat;
            pinChk.Checked = data.TopMost; pinChk.AutoSize = false;
            pinChk.Cursor = Cursors.Hand;
            pinChk.ForeColor = pinChk.Checked ? Theme.Accent : Theme.Muted;
            // The single place where the topmost setting changes. The tray menu item flips this
            // checkbox instead of the data, so both paths save and recolor the same way.
            pinChk.CheckedChanged += delegate
            {
                data.TopMost = pinChk.Checked; TopMost = pinChk.Checked;
                pinChk.ForeColor = pinChk.Checked ? Theme.Accent : Theme.Muted;
                Store.Save(data);
            };
            bar.Controls.Add(pinChk);
        }

        /// <summary>
        /// Adds up to two 20-pixel rows: a license banner if BannerText is non-empty, and an update
        /// offer if one is pending. The summed height is kept in notice.Tag for Layout_, 0 when
        /// neither row exists.
        /// </summary>
        void BuildNotice()
        {
            notice = new Panel { BackColor = Theme.Bg };
            Controls.Add(notice);
            int y = 0;
            string banner = LicenseTexts.BannerText(lic.State);
            if (banner.Length > 0)
            {
                bool exp = lic.State.IsExpired;
                var lb = UI.Lbl(banner, exp ? Theme.FB(8f) : Theme.F(8f),
                    exp ? Theme.Orange : Theme.Muted, Theme.Bg, UI.S(8), y, UI.S(200), UI.S(20));
                lb.Name = "row"; lb.AutoEllipsis = true; lb.Cursor = Cursors.Hand;
                lb.Click += delegate
                {
                    // Once the license has expired, clicking the banner goes straight to the edit
                    // requirement prompt. Otherwise it opens the same application menu as the more
                    // button.
                    if (lic.State.IsExpired) { lic.RequireEdit(this); return; }
                    var m = NewMenu(); FillAppMenu(m.Items);
                    m.Show(lb, new Point(0, lb.Height));
                };
                tip.SetToolTip(lb, exp ?
                    "Просматривать и копировать данные можно всегда.\nДобавлять и изменять — с ключом." :
                    "Все возможности доступны до конца пробного периода");
                notice.Controls.Add(lb); y += UI.S(20);
            }
            if (lic.PendingUpdate != null)
            {
                var lb = UI.Lbl("Доступно обновление " + lic.PendingUpdate.Version + " — установить", Theme.FB(8f),
                    Theme.Green, Theme.Bg, UI.S(8), y, UI.S(200), UI.S(20));
                lb.Name = "row"; lb.AutoEllipsis = true; lb.Cursor = Cursors.Hand;
                lb.Click += delegate { lic.ShowOffer(this); };
                tip.SetToolTip(lb, "Что нового и установка");
                notice.Controls.Add(lb); y += UI.S(20);
            }
            notice.Tag = y;
        }

        /// <summary>
        /// The license may report changes while the form is closing or before its handle exists, so
        /// those calls are dropped. BeginInvoke queues Restyle on the UI thread and rechecks
        /// disposal when it runs.
        /// </summary>
        void OnLicenseChanged()
        {
            if (IsDisposed || !IsHandleCreated) return;
            BeginInvoke(new MethodInvoker(delegate { if (!IsDisposed) Restyle(); }));
        }

        /// <summary>
        /// RequireEdit is given the owner window; its boolean answer gates every add and edit path
        /// below.
        /// </summary>
        bool CanEdit() { return lic.RequireEdit(this); }
        bool CanEditFrom(IWin32Window owner) { return lic.RequireEdit(owner); }

        /// <summary>
        /// Menu actions call this before opening a license dialog, so the form is visible as the
        /// dialog's owner even when the menu came from the tray.
        /// </summary>
        void EnsureShown() { if (!Visible) ToggleWindow(); }

        /// <summary>
        /// Refreshes the license state each time the menu is filled, so the summary, masked key and
        /// enabled items match the present moment. The buy item appears only while unlicensed, and
        /// the release item is disabled then.
        /// </summary>
        void FillAppMenu(ToolStripItemCollection items)
        {
            var st = lic.Refresh();
            var info = new ToolStripMenuItem(AppInfo.NameVersion) { Enabled = false };
            items.Add(info);
            var state = new ToolStripMenuItem(LicenseTexts.Summary(st)) { Enabled = false };
            items.Add(state);
            if (!string.IsNullOrEmpty(st.Key))
            {
                var key = new ToolStripMenuItem("Ключ: " + LicenseTexts.MaskKey(st.Key)) { Enabled = false };
                items.Add(key);
            }
            items.Add(new ToolStripSeparator());
            if (!st.IsLicensed)
            {
                var buy = new ToolStripMenuItem("Купить ключ — " + 290 + " ₽…");
                buy.ForeColor = Theme.Text;
                buy.Click += delegate { EnsureShown(); lic.Buy(this); };
                items.Add(buy);
            }
            var enter = new ToolStripMenuItem("Ввести ключ…");
            enter.ForeColor = Theme.Text;
            enter.Click += delegate { EnsureShown(); lic.EnterKey(this, ""); };
            items.Add(enter);
            var release = new ToolStripMenuItem("Освободить этот компьютер…");
            release.ForeColor = st.IsLicensed ? Theme.Text : Theme.Muted;
            release.Enabled = st.IsLicensed;
            release.Click += delegate { EnsureShown(); lic.Release(this); };
            items.Add(release);
            items.Add(new ToolStripSeparator());
            if (lic.PendingUpdate != null)
            {
                var up = new ToolStripMenuItem("Доступно обновление " + lic.PendingUpdate.Version + "…");
                up.ForeColor = Theme.Green; up.Font = Theme.FB(9f);
                up.Click += delegate { EnsureShown(); lic.ShowOffer(this); };
                items.Add(up);
            }
            var chk = new ToolStripMenuItem("Проверить обновления…");
            chk.ForeColor = Theme.Text;
            chk.Click += delegate { EnsureShown(); lic.CheckManually(this); };
            items.Add(chk);
        }

        /// <summary>
        /// Left click toggles the window and right click builds a fresh menu. No ContextMenuStrip
        /// is attached, so the menu always reflects the current state.
        /// </summary>
        void BuildTray()
        {
            tray = new NotifyIcon();
            tray.Icon = appIcon != null ? appIcon : SystemIcons.Application;
            tray.Text = AppInfo.NameVersion;
            tray.Visible = true;
            tray.MouseClick += delegate(object s, MouseEventArgs e)
            {
                if (e.Button == MouseButtons.Left) ToggleWindow();
                else if (e.Button == MouseButtons.Right) ShowTrayMenu();
            };
        }

        /// <summary>
        /// The menu is rebuilt on each right click, so check marks, the archive count and the
        /// license submenu are read at that moment. Items that open dialogs first make the window
        /// visible so it can own the dialog.
        /// </summary>
        void ShowTrayMenu()
        {
            var m = NewMenu();
            var show = new ToolStripMenuItem(Visible ? "Скрыть окно" : "Показать окно");
            show.ForeColor = Theme.Text;
            show.Click += delegate { ToggleWindow(); };
            var th = new ToolStripMenuItem("Тема оформления");
            th.ForeColor = Theme.Text;
            th.DropDown = NewMenu();
            th.DropDownItems.AddRange(ThemeItems());
            var arch = new ToolStripMenuItem("Архив задач (" + data.ArchivedCount() + ")");
            arch.ForeColor = Theme.Text;
            arch.Click += delegate { if (!Visible) ToggleWindow(); ShowArchive(); };
            var pin = new ToolStripMenuItem("Поверх других окон");
            pin.ForeColor = Theme.Text; pin.Checked = data.TopMost;
            // Flips the pin checkbox rather than data.TopMost. Its CheckedChanged handler then
            // updates the form, the checkbox color and the store.
            pin.Click += delegate { pinChk.Checked = !data.TopMost; };
            var auto = new ToolStripMenuItem("Запускать при входе в Windows");
            auto.ForeColor = Theme.Text; auto.Checked = AutoStartOn();
            auto.Click += delegate { SetAutoStart(!AutoStartOn()); };
            var phone = new ToolStripMenuItem("Привязать телефон (Telegram)…");
            phone.ForeColor = Theme.Text;
            phone.Click += delegate { if (!Visible) ToggleWindow(); ShowPhoneDialog(); };
            var quiet = new ToolStripMenuItem("Тихие часы…");
            quiet.ForeColor = Theme.Text;
            quiet.Click += delegate { if (!Visible) ToggleWindow(); ShowQuietDialog(); };
            var folder = new ToolStripMenuItem("Папка с данными");
            folder.ForeColor = Theme.Text;
            folder.Click += delegate
            {
                // The data folder is created first so opening it works even before the first save;
                // failures are ignored.
                try { Directory.CreateDirectory(Store.Dir()); Process.Start("explorer.exe", "\"" + Store.Dir() + "\""); }
                catch { }
            };
            var lm = new ToolStripMenuItem("Лицензия и обновления");
            lm.ForeColor = lic.PendingUpdate != null ? Theme.Green : Theme.Text;
            lm.DropDown = NewMenu();
            FillAppMenu(lm.DropDownItems);
            var exit = new ToolStripMenuItem("Выход");
            exit.ForeColor = Theme.Text;
            exit.Click += delegate { RealExit(); };
            m.Items.Add(show); m.Items.Add(new ToolStripSeparator());
            m.Items.Add(arch); m.Items.Add(th); m.Items.Add(pin);
            m.Items.Add(auto); m.Items.Add(phone); m.Items.Add(quiet);
            m.Items.Add(folder);
            m.Items.Add(new ToolStripSeparator());
            m.Items.Add(lm);
            m.Items.Add(new ToolStripSeparator());
            m.Items.Add(exit);
            m.Show(Cursor.Position);
        }

        void ToggleWindow()
        {
            if (Visible) HideToTray();
            else { Show(); WindowState = FormWindowState.Normal; Activate(); }
        }
        void HideToTray() { SavePos(); Hide(); }
        /// <summary>
        /// Stops the license controller and saves the position before disposing the tray icon.
        /// Application.Exit then closes the form with a non-user close reason, so OnFormClosing
        /// lets it go.
        /// </summary>
        void RealExit()
        {
            if (lic != null) lic.Stop();
            SavePos();
            tray.Visible = false; tray.Dispose();
            Application.Exit();
        }
        /// <summary>
        /// A user close, from Alt+F4 or the taskbar, is cancelled and turned into hiding to the
        /// tray. Other reasons, such as Application.Exit or system shutdown, save the position,
        /// hide the icon and close normally.
        /// </summary>
        protected override void OnFormClosing(FormClosingEventArgs e)
        {
            if (e.CloseReason == CloseReason.UserClosing)
            {
                e.Cancel = true; HideToTray(); return;
            }
            SavePos();
            if (tray != null) tray.Visible = false;
            base.OnFormClosing(e);
        }

        /// <summary>
        /// Stacks fixed-height strips from the top: header 34, phone bar at 36 with height 24, pin
        /// bar at 60 with height 26, then the notice. The viewport takes the rest. For example,
        /// with a notice height of 20, vTop is 34+26+26+20+2 = 108 and the viewport height is the
        /// client height minus 113. All values are before UI.S scaling.
        /// </summary>
        void Layout_()
        {
            int m = UI.S(4);
            int cw = ClientSize.Width - 2 * m;
            header.SetBounds(m, 0, cw, UI.S(34));
            foreach (Control c in header.Controls)
            {
                if (c.Name == "close") c.Location = new Point(cw - UI.S(32), UI.S(3));
                else if (c.Name == "min") c.Location = new Point(cw - UI.S(64), UI.S(3));
                else if (c.Name == "pal") c.Location = new Point(cw - UI.S(96), UI.S(3));
                else if (c.Name == "arch") c.Location = new Point(cw - UI.S(128), UI.S(3));
                else if (c.Name == "more") c.Location = new Point(cw - UI.S(160), UI.S(3));
                else if (c.Name == "title") c.Width = Math.Max(UI.S(40), Math.Min(UI.S(150), cw - UI.S(170)));
            }
            int barH = UI.S(26), bar2 = UI.S(26);
            phoneBar.SetBounds(m, UI.S(34) + UI.S(2), cw, bar2 - UI.S(2));
            bar.SetBounds(m, UI.S(34) + bar2, cw, barH);
            pinChk.SetBounds(UI.S(6), UI.S(3), cw - UI.S(12), UI.S(20));
            int nh = notice.Tag is int ? (int)notice.Tag : 0;
            notice.SetBounds(m, UI.S(34) + bar2 + barH, cw, nh);
            foreach (Control c in notice.Controls)
                if (c.Name == "row") c.Width = cw - UI.S(12);
            int vTop = UI.S(34) + bar2 + barH + nh + UI.S(2);
            viewport.SetBounds(m, vTop, cw, ClientSize.Height - vTop - UI.S(5));
            // content is 9 pixels narrower than viewport so cards never run under the 7-pixel
            // track pinned to the right edge.
            content.Width = viewport.Width - UI.S(9);
            track.SetBounds(viewport.Width - UI.S(7), 0, UI.S(7), viewport.Height);
            thumb.Left = UI.S(2); thumb.Width = UI.S(5);
            toastLbl.SetBounds((ClientSize.Width - UI.S(190)) / 2, ClientSize.Height - UI.S(38),
                UI.S(190), UI.S(24));
            UpdateScroll();
        }

        /// <summary>
        /// Hides the track and resets scrollY when the list fits. Otherwise it clamps scrollY and
        /// sizes the thumb by view/contentH. With view 400, contentH 1000 and scrollY 300: need is
        /// 600, the thumb is 160 high, and it sits at 300*240/600 = 120. Content then moves to Top
        /// -300.
        /// </summary>
        public void UpdateScroll()
        {
            if (viewport == null || track == null) return;
            int view = viewport.Height;
            int need = contentH - view;
            if (need <= 0) { scrollY = 0; track.Visible = false; }
            else
            {
                if (scrollY < 0) scrollY = 0;
                if (scrollY > need) scrollY = need;
                track.Visible = true;
                // The minimum height keeps the thumb grabbable on very long lists. It is also
                // capped at the track height.
                int th = Math.Max(UI.S(28), (int)((long)view * view / contentH));
                if (th > view) th = view;
                thumb.Height = th;
                thumb.Top = view - th <= 0 ? 0 : (int)((long)scrollY * (view - th) / need);
            }
            content.Top = -scrollY;
        }

        /// <summary>
        /// Callers pass any delta; UpdateScroll clamps the result into range.
        /// </summary>
        public void ScrollBy(int delta)
        {
            scrollY += delta;
            UpdateScroll();
        }

        /// <summary>
        /// Used by the wheel filter: false while the form is hidden. Otherwise it tests the screen
        /// point against the viewport's client rectangle.
        /// </summary>
        public bool PointOverViewport(Point screenPt)
        {
            if (!Visible || viewport == null) return false;
            var p = viewport.PointToClient(screenPt);
            return p.X >= 0 && p.Y >= 0 && p.X < viewport.Width && p.Y < viewport.Height;
        }

        // ---------------- перестановка элементов зажатием ----------------
        Zone NewZone(string kind, object owner, int index, int y)
        { return new Zone { Kind = kind, Owner = owner, Index = index, Y = y }; }

        /// <summary>
        /// Picks the zone of the dragged kind whose Y is closest to the cursor, measured in content
        /// coordinates. Task and item zones of all groups compete, so a task can be dropped into
        /// another group. A tie keeps the earlier zone.
        /// </summary>
        Zone BestZone()
        {
            if (dragKind == null) return null;
            int cy = content.PointToClient(Cursor.Position).Y;
            Zone best = null; int bd = int.MaxValue;
            foreach (var z in zones)
            {
                if (z.Kind != dragKind) continue;
                int d = Math.Abs(z.Y - cy);
                if (d < bd) { bd = d; best = z; }
            }
            return best;
        }

        // Зажать и тянуть вместо кнопок «вверх/вниз»
        void MakeDraggable(Control c, string kind, object owner, object item, Action onClick)
        {
            // The press only records what might be dragged; nothing moves yet. Each card attaches
            // these handlers to its panel and to its title label, so a press on either starts the
            // same drag.
            c.MouseDown += delegate(object s, MouseEventArgs e)
            {
                if (e.Button != MouseButtons.Left) return;
                dragKind = kind; dragOwner = owner; dragItem = item;
                dragActive = false; dragStart = Cursor.Position;
            };
            c.MouseMove += delegate(object s, MouseEventArgs e)
            {
                // Movement under 5 scaled pixels on both axes is ignored, so a small jitter during
                // a click does not turn into a drag.
                if (dragKind != kind || e.Button != MouseButtons.Left) return;
                if (!dragActive)
                {
                    var p = Cursor.Position;
                    if (Math.Abs(p.X - dragStart.X) < UI.S(5) &&
                        Math.Abs(p.Y - dragStart.Y) < UI.S(5)) return;
                    dragActive = true;
                }
                Cursor.Current = Cursors.SizeAll;
                var z = BestZone();
                if (z != null && dropLine != null)
                {
                    // zone Y is in content coordinates and the line lives on viewport, so
                    // content.Top (the negative scroll offset) converts it. The line is centred 2
                    // pixels above the zone.
                    dropLine.SetBounds(0, z.Y + content.Top - UI.S(2), content.Width, UI.S(3));
                    dropLine.Visible = true; dropLine.BringToFront();
                }
            };
            c.MouseUp += delegate(object s, MouseEventArgs e)
            {
                if (e.Button != MouseButtons.Left) return;
                // A release after a real drag moves the item. A release without movement counts as
                // a click and runs onClick, which for cards and groups toggles expansion. The drag
                // state is cleared in both cases.
                bool moved = dragActive && dragKind == kind;
                if (dropLine != null) dropLine.Visible = false;
                Cursor.Current = Cursors.Default;
                if (moved) Drop();
                else if (onClick != null && dragKind == kind) onClick();
                dragKind = null; dragOwner = null; dragItem = null; dragActive = false;
            };
        }

        /// <summary>
        /// Removes the item and inserts it at index. Within one list the index shifts down when the
        /// item came from above. For example, moving A in [A,B,C,D] to zone index 3 removes it,
        /// adjusts 3 to 2, and gives [B,C,A,D], placing A before D. The index is clamped to the
        /// list bounds, and an item not found in src leaves both lists unchanged.
        /// </summary>
        static void MoveItem<T>(List<T> src, T item, List<T> dst, int index)
        {
            int oldIdx = src.IndexOf(item);
            if (oldIdx < 0) return;
            src.RemoveAt(oldIdx);
            if (ReferenceEquals(src, dst) && index > oldIdx) index--;
            if (index < 0) index = 0;
            if (index > dst.Count) index = dst.Count;
            dst.Insert(index, item);
        }

        /// <summary>
        /// The target zone is recomputed at release. Without a zone, or when editing is refused, it
        /// just rerenders to restore the layout. After a move the data is saved and the list
        /// rebuilt so zones match the new order.
        /// </summary>
        void Drop()
        {
            Zone z = BestZone();
            if (z == null) { Render(); return; }
            if (!CanEdit()) { Render(); return; }
            if (dragKind == "task")
            {
                var src = (TaskGroup)dragOwner;
                var dst = (TaskGroup)z.Owner;
                if (src != null && dst != null)
                    MoveItem(src.Tasks, (TaskItem)dragItem, dst.Tasks, z.Index);
            }
            else if (dragKind == "tgroup")
                MoveItem(data.Groups, (TaskGroup)dragItem, data.Groups, z.Index);
            else if (dragKind == "rem")
                MoveItem(data.Reminders, (Reminder)dragItem, data.Reminders, z.Index);
            else if (dragKind == "dgroup")
                MoveItem(data.DataGroups, (DataGroup)dragItem, data.DataGroups, z.Index);
            else if (dragKind == "ditem")
            {
                var src = (DataGroup)dragOwner;
                var dst = (DataGroup)z.Owner;
                if (src != null && dst != null)
                    MoveItem(src.Items, (CredItem)dragItem, dst.Items, z.Index);
            }
            Store.Save(data);
            Render();
        }

        // многострочное поле для длинного описания (колесо мыши листает его)
        Panel DescBox(string text, int x, int y, int w)
        {
            // Sizes a read-only description box at up to five text lines. For example, with a
            // 15-pixel line, 120 pixels of measured text exceed the 75-pixel limit, so the box is
            // 75 high (85 with padding) and gets its own scroll thumb. Short text shrinks to its
            // measured height, but never below one line.
            var fd = Theme.F(9f);
            int oneLine = TextRenderer.MeasureText("Ag", fd).Height;
            int innerW = w - UI.S(12);
            int measured = UI.MeasureHeight(text, fd, innerW - UI.S(10));
            int maxH = oneLine * 5;
            bool scrolls = measured > maxH;
            int boxH = scrolls ? maxH : Math.Max(oneLine, measured);

            var box = new Panel { BackColor = Theme.Inset };
            box.SetBounds(x, y, w, boxH + UI.S(10));

            var tb = new TextBox();
            tb.Multiline = true; tb.ReadOnly = true; tb.WordWrap = true;
            tb.BorderStyle = BorderStyle.None; tb.BackColor = Theme.Inset;
            tb.ForeColor = Theme.Text; tb.Font = fd;
            tb.ScrollBars = ScrollBars.None; tb.TabStop = false;
            tb.Text = text;
            // When scrolling, the text box is 8 pixels narrower to leave room for the 6-pixel
            // track at the box's right edge.
            tb.SetBounds(UI.S(6), UI.S(5), scrolls ? innerW - UI.S(8) : innerW, boxH);
            // Clears the selection on focus so the text is not left highlighted.
            tb.GotFocus += delegate { tb.SelectionLength = 0; };
            box.Controls.Add(tb);

            // The DescScroll is stored in the text box Tag, which is how the wheel filter
            // recognises a scrollable description under the pointer. Repainting the box refreshes
            // the thumb.
            if (scrolls)
            {
                var s = new DescScroll();
                s.Box = tb;
                s.LineH = oneLine;
                s.ViewLines = Math.Max(1, boxH / oneLine);
                s.Track = new Panel { BackColor = Theme.Inset };
                s.Track.SetBounds(w - UI.S(9), UI.S(5), UI.S(6), boxH);
                box.Controls.Add(s.Track);
                s.Thumb = new Panel { BackColor = Theme.Hover };
                s.Thumb.SetBounds(UI.S(1), 0, UI.S(4), UI.S(20));
                s.Thumb.Cursor = Cursors.Hand;
                s.Track.Controls.Add(s.Thumb);
                s.Attach();
                tb.Tag = s;
                box.Paint += delegate { s.Update(); };
            }
            return box;
        }

        // Всплывающее сообщение (не зависит от положения прокрутки)
        void Toast(string text)
        {
            // Stop then Start restarts the timer, so a quick second message gets its full display
            // time.
            toastLbl.Text = text; toastLbl.Visible = true; toastLbl.BringToFront();
            toastTimer.Stop(); toastTimer.Start();
        }

        // ---------------- сборка списка ----------------
        void Render()
        {
            // Render may run from the constructor before the viewport exists. Redraw is switched
            // off only once the viewport handle exists, and the finally block switches it back on
            // even if building throws.
            if (content == null) return;
            bool paint = viewport.IsHandleCreated;
            if (paint) UI.SendMessage(viewport.Handle, WM_SETREDRAW, 0, 0);
            try
            {
            // Focus is moved away first if it sits inside content, so it does not stay on a
            // control about to be disposed.
            if (content.ContainsFocus) ActiveControl = null;
            content.SuspendLayout();
            // Controls are copied out before Clear because Clear removes them from the collection
            // without disposing. Each old control is then disposed to release its handle.
            var ctrls = new Control[content.Controls.Count];
            content.Controls.CopyTo(ctrls, 0);
            content.Controls.Clear();
            foreach (var c in ctrls) c.Dispose();
            zones.Clear();

            // The build width is at least 180 scaled pixels so card layouts with fixed offsets
            // keep positive widths on a very narrow window.
            int w = content.Width; if (w < UI.S(180)) w = UI.S(180);
            int y = 0;
            y = RenderTasks(y, w);
            y += UI.S(12);
            y = RenderReminders(y, w);
            y += UI.S(12);
            y = RenderData(y, w);
            y += UI.S(10);
            // contentH keeps the real list height for scrolling. The panel itself is stretched to
            // at least the viewport height so the background fills the view.
            contentH = y;
            content.Height = Math.Max(y, viewport.Height);
            content.ResumeLayout();
            UpdateScroll();
            }
            finally
            {
                if (paint)
                {
                    UI.SendMessage(viewport.Handle, WM_SETREDRAW, 1, 0);
                    viewport.Invalidate(true);
                    viewport.Update();
                }
            }
        }

        // заголовок раздела
        int SectionHeader(int y, int w, string title, int count, bool collapsed,
            EventHandler toggle, EventHandler add, string addTip)
        {
            // Section strip: the whole title button and the chevron both toggle collapse, and the
            // plus button on the right runs the add action. Returns the next y, 30 scaled pixels
            // lower.
            var sh = new Panel { BackColor = Theme.Bg };
            sh.SetBounds(0, y, w, UI.S(26));
            Button tog = UI.Btn("   " + title.ToUpper() + "  ·  " + count, Theme.FB(8f), Theme.Muted,
                Theme.Bg, 0, 0, w - UI.S(30), UI.S(26));
            tog.TextAlign = ContentAlignment.MiddleLeft;
            tog.Padding = new Padding(UI.S(4), 0, 0, 0);
            tog.FlatAppearance.MouseOverBackColor = Theme.Bg;
            tog.Click += toggle;
            sh.Controls.Add(tog);
            Label chev = UI.Lbl(collapsed ? Icons.Down : Icons.Up, Theme.Ico(7f), Theme.Muted, Theme.Bg,
                UI.S(2), 0, UI.S(16), UI.S(26));
            chev.TextAlign = ContentAlignment.MiddleCenter;
            chev.Click += toggle;
            chev.Cursor = Cursors.Hand;
            sh.Controls.Add(chev);
            chev.BringToFront();
            Button an = UI.Btn(Icons.Add, Theme.Ico(9f), Theme.Accent, Theme.Bg,
                w - UI.S(28), UI.S(1), UI.S(26), UI.S(24));
            an.Click += add;
            tip.SetToolTip(an, addTip); sh.Controls.Add(an);
            content.Controls.Add(sh);
            return y + UI.S(26) + UI.S(4);
        }

        // ---------------- задачи ----------------
        static string StatusName(string k)
        { return k == "work" ? "В работе" : (k == "done" ? "Готово" : "Новая"); }
        /// <summary>
        /// Unknown status keys fall into the new case in all three helpers.
        /// </summary>
        static Color StatusColor(string k)
        { return k == "work" ? Theme.Orange : (k == "done" ? Theme.Green : Theme.Muted); }
        /// <summary>
        /// Cycles new → work → done → new. Any other value goes to new.
        /// </summary>
        static string StatusNext(string k)
        { return k == "new" ? "work" : (k == "work" ? "done" : "new"); }

        /// <summary>
        /// Zone indexes refer to positions in grp.Tasks, archived tasks included. Archived cards
        /// are skipped, but a drop before the task at index ti still lands right in the full list.
        /// A group with no visible tasks gets a single zone at index 0.
        /// </summary>
        int RenderTasks(int y, int w)
        {
            y = SectionHeader(y, w, "Задачи", data.TaskCount(), data.ColTasks,
                delegate { data.ColTasks = !data.ColTasks; Store.Save(data); Render(); },
                delegate { AddGroupDlg(); }, "Новая группа");
            if (data.ColTasks) return y;

            if (data.Groups.Count == 0)
            {
                var lbl = UI.Lbl("Нет групп — нажмите «+», чтобы создать", Theme.F(8.5f),
                    Theme.Muted, Theme.Bg, UI.S(6), y, w - UI.S(12), UI.S(24));
                content.Controls.Add(lbl);
                return y + UI.S(26);
            }
            for (int gi = 0; gi < data.Groups.Count; gi++)
            {
                var grp = data.Groups[gi];
                // Each group adds a zone before its header, and a last one at Groups.Count after
                // the loop, so a group can be dropped before any group or at the end.
                zones.Add(NewZone("tgroup", null, gi, y));
                y = GroupHeader(y, w, grp);
                if (!grp.Collapsed)
                {
                    int x = UI.S(10);
                    int cw = w - x;
                    var shown = grp.Tasks.Where(it => !it.Archived).ToList();
                    if (shown.Count == 0)
                    {
                        var l = UI.Lbl("Нет задач", Theme.F(8.5f), Theme.Muted, Theme.Bg,
                            x + UI.S(6), y, cw, UI.S(22));
                        content.Controls.Add(l);
                        zones.Add(NewZone("task", grp, 0, y));
                        y += UI.S(24);
                    }
                    for (int ti = 0; ti < grp.Tasks.Count; ti++)
                    {
                        if (grp.Tasks[ti].Archived) continue;
                        zones.Add(NewZone("task", grp, ti, y));
                        y = TaskCard(y, x, cw, grp, grp.Tasks[ti]);
                    }
                    // The end zone lets a task be dropped after the last card. Empty groups
                    // already have their index-0 zone instead.
                    if (shown.Count > 0) zones.Add(NewZone("task", grp, grp.Tasks.Count, y));
                }
                y += UI.S(8);
            }
            zones.Add(NewZone("tgroup", null, data.Groups.Count, y));
            return y;
        }

        /// <summary>
        /// Shared group header for task groups and data blocks. Its delete, rename and add buttons
        /// sit at w-26, w-52 and w-78. The name label takes the space between the chevron and those
        /// buttons, minus the 44-pixel count label.
        /// </summary>
        int GroupBar(int y, int w, string groupName, bool collapsed, string countText,
            EventHandler toggle, EventHandler add, EventHandler rename, EventHandler del,
            string addTip, string delTip, string dragKindOfGroup, object groupObj)
        {
            var gh = new Panel { BackColor = Theme.Head };
            gh.SetBounds(0, y, w, UI.S(30));
            Label chev = UI.Lbl(collapsed ? Icons.Down : Icons.Up, Theme.Ico(7f), Theme.Muted, Theme.Head,
                UI.S(4), 0, UI.S(18), UI.S(30));
            chev.TextAlign = ContentAlignment.MiddleCenter;
            chev.Cursor = Cursors.Hand;
            chev.Click += toggle;
            gh.Controls.Add(chev);
            // A plain click on the header panel or name, without a drag, reaches the same toggle
            // as the chevron through MakeDraggable's click path.
            var togAct = new Action(delegate { toggle(null, EventArgs.Empty); });
            int nameW = w - UI.S(24) - UI.S(132);
            Label name = UI.Lbl(groupName, Theme.FB(9.5f), Theme.Text, Theme.Head, UI.S(24), 0, nameW, UI.S(30));
            name.AutoEllipsis = true;
            name.Cursor = Cursors.Hand;
            tip.SetToolTip(name, groupName + "  ·  зажмите и тяните, чтобы переставить");
            gh.Controls.Add(name);
            Label info = UI.Lbl(countText, Theme.F(8f), Theme.Muted, Theme.Head,
                UI.S(24) + nameW, 0, UI.S(44), UI.S(30));
            info.TextAlign = ContentAlignment.MiddleRight;
            info.Click += toggle;
            gh.Controls.Add(info);
            // Group drags have no owner, since groups are reordered within the top-level list
            // only.
            MakeDraggable(gh, dragKindOfGroup, null, groupObj, togAct);
            MakeDraggable(name, dragKindOfGroup, null, groupObj, togAct);
            int ib = UI.S(24);
            Button delB = UI.Btn(Icons.Del, Theme.Ico(7.5f), Theme.Muted, Theme.Head,
                w - UI.S(26), UI.S(3), ib, ib);
            delB.FlatAppearance.MouseOverBackColor = Theme.Red;
            delB.Click += del; tip.SetToolTip(delB, delTip); gh.Controls.Add(delB);
            Button renB = UI.Btn(Icons.Edit, Theme.Ico(7.5f), Theme.Muted, Theme.Head,
                w - UI.S(52), UI.S(3), ib, ib);
            renB.Click += rename; tip.SetToolTip(renB, "Переименовать"); gh.Controls.Add(renB);
            Button addT = UI.Btn(Icons.Add, Theme.Ico(8.5f), Theme.Accent, Theme.Head,
                w - UI.S(78), UI.S(3), ib, ib);
            addT.Click += add; tip.SetToolTip(addT, addTip); gh.Controls.Add(addT);
            content.Controls.Add(gh);
            return y + UI.S(30) + UI.S(5);
        }

        int GroupHeader(int y, int w, TaskGroup grp)
        {
            // Both counts skip archived tasks, so the header shows done/total for visible cards
            // only. The delete prompt below counts archived tasks too, because they are removed
            // with the group.
            int total = grp.Tasks.Count(it => !it.Archived);
            int done = grp.Tasks.Count(it => !it.Archived && it.Status == "done");
            return GroupBar(y, w, grp.Name, grp.Collapsed, done + "/" + total,
                delegate { grp.Collapsed = !grp.Collapsed; Store.Save(data); Render(); },
                delegate { AddTask(grp); },
                delegate
                {
                    if (!CanEdit()) return;
                    using (var d = new GroupDialog(grp.Name))
                        if (d.ShowDialog(this) == DialogResult.OK)
                        { grp.Name = d.RName; Store.Save(data); Render(); }
                },
                delegate
                {
                    var dlg = new ConfirmDialog("Удалить группу «" + grp.Name + "» вместе с задачами (" +
                        grp.Tasks.Count + ", включая архивные)?");
                    try
                    { if (dlg.ShowDialog(this) == DialogResult.OK)
                      { data.Groups.Remove(grp); Store.Save(data); Render(); Toast("Группа удалена"); } }
                    finally { if (dlg != null) dlg.Dispose(); }
                },
                "Добавить задачу в «" + grp.Name + "»", "Удалить группу", "tgroup", grp);
        }

        /// <summary>
        /// Builds one task card and returns the y below it plus a 6-pixel gap. The collapsed card
        /// is 32 pixels high; expanding adds the status row, the folder line, the description box
        /// and the action buttons in that order.
        /// </summary>
        int TaskCard(int y, int x, int w, TaskGroup grp, TaskItem cur)
        {
            var row = new Panel { BackColor = Theme.Card };
            row.Left = x; row.Top = y; row.Width = w;
            bool done = cur.Status == "done";

            Button sqr = UI.Btn("●", Theme.F(10f), StatusColor(cur.Status), Theme.Card,
                UI.S(4), UI.S(5), UI.S(22), UI.S(22));
            if (done) { sqr.Font = Theme.Ico(8f); sqr.Text = Icons.Check; sqr.ForeColor = Theme.Green; }
            sqr.Click += delegate
            {
                if (!CanEdit()) return;
                cur.Status = StatusNext(cur.Status); Store.Save(data); Render();
            };
            tip.SetToolTip(sqr, "Статус: " + StatusName(cur.Status) + " (клик — сменить)");
            row.Controls.Add(sqr);

            // The title width stops just short of the leftmost row button. For example, with w =
            // 300 the title spans 28..168 and the delete button starts at 172.
            int titleW = w - UI.S(28) - UI.S(30) - UI.S(102);
            Label titleL = UI.Lbl(cur.Title, done ? Theme.FS(9.5f) : Theme.F(9.5f),
                done ? Theme.Muted : Theme.Text, Theme.Card, UI.S(28), UI.S(6), titleW, UI.S(20));
            titleL.AutoEllipsis = true;
            titleL.Cursor = Cursors.Hand;
            row.Controls.Add(titleL);

            // кнопки строки (справа налево): свернуть, задать папку, открыть папку, архив, удалить
            bool hasFolder = !String.IsNullOrEmpty(cur.Folder);
            int fb = UI.S(22);
            Button open = UI.RoundBtn(Icons.Folder, Theme.Ico(7.5f), hasFolder ? Theme.Accent : Theme.Muted,
                Theme.Inset, w - UI.S(78), UI.S(5), fb);
            open.Click += delegate { OpenTaskFolder(cur); };
            tip.SetToolTip(open, hasFolder ? "Открыть папку в проводнике:\n" + cur.Folder
                : "Папка не задана — нажмите, чтобы выбрать");
            row.Controls.Add(open);
            Button pick = UI.RoundBtn(Icons.SetFolder, Theme.Ico(7.5f), Theme.Muted, Theme.Inset,
                w - UI.S(53), UI.S(5), fb);
            pick.Click += delegate { PickTaskFolder(cur); };
            tip.SetToolTip(pick, hasFolder ? "Изменить папку задачи" : "Задать папку задачи");
            row.Controls.Add(pick);
            Button arch = UI.RoundBtn(Icons.Archive, Theme.Ico(7.5f), Theme.Muted, Theme.Inset,
                w - UI.S(103), UI.S(5), fb);
            arch.Click += delegate
            {
                if (!CanEdit()) return;
                // Archiving keeps the task in its group with a timestamp in a fixed invariant
                // format and collapses it. The render skips archived tasks, and the archive window
                // lists them.
                cur.Archived = true; cur.ArchivedAt = DateTime.Now.ToString("yyyy-MM-dd HH:mm",
                    System.Globalization.CultureInfo.InvariantCulture); cur.Expanded = false;
                Store.Save(data); Render(); Toast("В архив: " + cur.Title);
            };
            tip.SetToolTip(arch, "В архив"); row.Controls.Add(arch);
            Button del = UI.RoundBtn(Icons.Del, Theme.Ico(7.5f), Theme.Muted, Theme.Inset,
                w - UI.S(128), UI.S(5), fb);
            del.FlatAppearance.MouseOverBackColor = Theme.Red;
            del.Click += delegate
            {
                using (var dlg = new ConfirmDialog("Удалить задачу «" + cur.Title + "»?"))
                    if (dlg.ShowDialog(this) == DialogResult.OK)
                    { grp.Tasks.Remove(cur); Store.Save(data); Render(); Toast("Задача удалена"); }
            };
            tip.SetToolTip(del, "Удалить задачу"); row.Controls.Add(del);
            Button chev = UI.Btn(cur.Expanded ? Icons.Up : Icons.Down, Theme.Ico(7f), Theme.Muted,
                Theme.Card, w - UI.S(28), UI.S(5), UI.S(24), UI.S(22));
            row.Controls.Add(chev);

            Action toggle = delegate
            { cur.Expanded = !cur.Expanded; Store.Save(data); Render(); };
            chev.Click += delegate { toggle(); };
            // Both the card panel and the title start a drag of this task with its group as owner.
            // A click without movement toggles expansion, saving the state.
            MakeDraggable(row, "task", grp, cur, toggle);
            MakeDraggable(titleL, "task", grp, cur, toggle);
            tip.SetToolTip(titleL, cur.Title + "\nЗажмите и тяните, чтобы переставить");

            int ry = UI.S(32);
            if (cur.Expanded)
            {
                Label sLbl = UI.Lbl("Статус:", Theme.F(8.5f), Theme.Muted, Theme.Card,
                    UI.S(28), ry, UI.S(48), UI.S(22));
                row.Controls.Add(sLbl);
                Button sBtn = UI.Btn(StatusName(cur.Status), Theme.FB(8.5f), StatusColor(cur.Status),
                    Theme.Inset, UI.S(78), ry, UI.S(90), UI.S(22));
                sBtn.Click += delegate
                {
                    if (!CanEdit()) return;
                    cur.Status = StatusNext(cur.Status); Store.Save(data); Render();
                };
                tip.SetToolTip(sBtn, "Клик — следующий статус");
                row.Controls.Add(sBtn);
                ry += UI.S(28);
                if (hasFolder)
                {
                    Label fLbl = UI.Lbl(cur.Folder, Theme.F(8f), Theme.Muted, Theme.Card,
                        UI.S(28), ry, w - UI.S(36), UI.S(18));
                    fLbl.AutoEllipsis = true;
                    fLbl.Cursor = Cursors.Hand;
                    fLbl.Click += delegate { OpenTaskFolder(cur); };
                    tip.SetToolTip(fLbl, "Открыть папку:\n" + cur.Folder);
                    row.Controls.Add(fLbl);
                    ry += UI.S(22);
                }
                if (!String.IsNullOrEmpty(cur.Desc))
                {
                    var db = DescBox(cur.Desc, UI.S(28), ry, w - UI.S(36));
                    row.Controls.Add(db); ry += db.Height + UI.S(6);
                }
                Button delT = UI.Btn("Удалить", Theme.F(8.5f), Theme.Red, Theme.Card,
                    w - UI.S(80), ry, UI.S(76), UI.S(24));
                delT.Click += delegate
                {
                    using (var dlg = new ConfirmDialog("Удалить задачу «" + cur.Title + "»?"))
                        if (dlg.ShowDialog(this) == DialogResult.OK)
                        { grp.Tasks.Remove(cur); Store.Save(data); Render(); Toast("Задача удалена"); }
                };
                row.Controls.Add(delT);
                Button edT = UI.Btn("Изменить", Theme.F(8.5f), Theme.Accent, Theme.Card,
                    w - UI.S(164), ry, UI.S(80), UI.S(24));
                edT.Click += delegate { EditTask(grp, cur); };
                row.Controls.Add(edT);
                ry += UI.S(30);
            }
            // The card height is the accumulated ry, so it grows with whichever expanded parts
            // were added.
            row.Height = ry;
            content.Controls.Add(row);
            return y + row.Height + UI.S(6);
        }

        // ---------------- напоминания (сигналы) ----------------
        static string WhenText(Reminder r)
        {
            // MinValue from At() means no usable time and shows a dash. Dates in the current year
            // omit the year, so 5 March shows as 05.03 14:30 and 5 March next year as 05.03.26
            // 14:30.
            var at = r.At();
            if (at == DateTime.MinValue) return "—";
            string datePart = at.Year == DateTime.Now.Year ? at.ToString("dd.MM")
                : at.ToString("dd.MM.yy");
            return datePart + " " + at.ToString("HH:mm");
        }
        /// <summary>
        /// Checked in order: done or no time is muted, past is red, later today is orange, anything
        /// later is accent.
        /// </summary>
        static Color WhenColor(Reminder r)
        {
            if (r.Done) return Theme.Muted;
            var at = r.At();
            if (at == DateTime.MinValue) return Theme.Muted;
            if (at < DateTime.Now) return Theme.Red;
            if (at.Date == DateTime.Today) return Theme.Orange;
            return Theme.Accent;
        }
        // Смешение двух цветов
        static Color Mix(Color a, Color b, double k)
        {
            // Linear blend per channel by k, where 0 keeps a and 1 gives b. For example, R 40
            // toward 240 at k = 0.38 gives 40 + 200*0.38 = 116. Alpha is not carried over, so the
            // result is opaque.
            return Color.FromArgb((int)(a.R + (b.R - a.R) * k),
                (int)(a.G + (b.G - a.G) * k), (int)(a.B + (b.B - a.B) * k));
        }
        /// <summary>
        /// Describes the delivery channels. A reminder on the computer with neither sound nor
        /// window is reported as highlight only, and one with no channel at all gets the longer
        /// highlight-only text.
        /// </summary>
        static string WhereText(Reminder r)
        {
            var parts = new List<string>();
            if (r.ViaPc)
            {
                string how = r.AlertSound && r.AlertWindow ? "звук и окно"
                    : (r.AlertSound ? "звук" : (r.AlertWindow ? "окно" : "только подсветка"));
                parts.Add("компьютер: " + how);
            }
            if (r.ViaPhone) parts.Add("телефон (Telegram)");
            if (parts.Count == 0) return "никуда не отправляется — только подсветка в списке";
            return string.Join("; ", parts.ToArray());
        }

        /// <summary>
        /// Reminders are drawn in list order, with a zone at each index and one at Count after the
        /// last. The section count shows only reminders not yet done.
        /// </summary>
        int RenderReminders(int y, int w)
        {
            int active = data.Reminders.Count(r => !r.Done);
            y = SectionHeader(y, w, "Напоминания", active, data.ColRem,
                delegate { data.ColRem = !data.ColRem; Store.Save(data); Render(); },
                delegate { AddReminder(); }, "Новое напоминание");
            if (data.ColRem) return y;

            if (data.Reminders.Count == 0)
            {
                var lbl = UI.Lbl("Нет напоминаний — нажмите «+»", Theme.F(8.5f), Theme.Muted,
                    Theme.Bg, UI.S(6), y, w - UI.S(12), UI.S(24));
                content.Controls.Add(lbl);
                return y + UI.S(26);
            }
            for (int i = 0; i < data.Reminders.Count; i++)
            {
                var r = data.Reminders[i];
                zones.Add(NewZone("rem", null, i, y));
                // Lit marks a fired reminder not yet looked at. It tints the card 38% toward
                // orange and adds a 4-pixel orange stripe at the left edge.
                bool lit = r.Lit && !r.Done;
                Color cardBg = lit ? Mix(Theme.Card, Theme.Orange, 0.38) : Theme.Card;
                var row = new Panel { BackColor = cardBg };
                row.Left = 0; row.Top = y; row.Width = w;
                var rr = r;

                Button sqr = UI.Btn(r.Done ? Icons.Check : "●", r.Done ? Theme.Ico(8f) : Theme.F(10f),
                    r.Done ? Theme.Green : WhenColor(r), cardBg, UI.S(4), UI.S(5), UI.S(22), UI.S(22));
                sqr.Click += delegate
                {
                    if (!CanEdit()) return;
                    // Toggling done clears the highlight. Reopening a done reminder also clears
                    // Notified so it can fire again.
                    rr.Done = !rr.Done; rr.Lit = false;
                    if (!rr.Done) rr.Notified = false;
                    Store.Save(data); Render();
                };
                tip.SetToolTip(sqr, r.Done ? "Снять отметку" : "Отметить выполненным");
                row.Controls.Add(sqr);

                Label when = UI.Lbl(WhenText(r), Theme.FB(9f), lit ? Theme.Text : WhenColor(r), cardBg,
                    UI.S(28), UI.S(6), UI.S(86), UI.S(20));
                row.Controls.Add(when);
                int titleW = w - UI.S(118) - UI.S(30);
                // Repeating reminders get a circular-arrow prefix in the list; the tooltip spells
                // out the rule through Recur.Describe.
                string shownTitle = (r.IsRepeating ? "↻ " : "") + r.Title;
                Label titL = UI.Lbl(shownTitle, r.Done ? Theme.FS(9.5f) : (lit ? Theme.FB(9.5f) : Theme.F(9.5f)),
                    r.Done ? Theme.Muted : Theme.Text, cardBg, UI.S(118), UI.S(6), titleW, UI.S(20));
                titL.AutoEllipsis = true;
                titL.Cursor = Cursors.Hand;
                tip.SetToolTip(titL, r.Title + (r.IsRepeating ? "\nПовтор: " + Recur.Describe(r) : ""));
                row.Controls.Add(titL);

                Button chev = UI.Btn(r.Expanded ? Icons.Up : Icons.Down, Theme.Ico(7f), Theme.Muted,
                    cardBg, w - UI.S(28), UI.S(5), UI.S(24), UI.S(22));
                row.Controls.Add(chev);
                // Expanding or collapsing counts as having seen the reminder, so it clears Lit
                // before saving.
                Action toggle = delegate
                {
                    rr.Expanded = !rr.Expanded; rr.Lit = false; // раскрытие снимает подсветку
                    Store.Save(data); Render();
                };
                chev.Click += delegate { toggle(); };
                if (lit)
                {
                    var bar = new Panel { BackColor = Theme.Orange };
                    bar.SetBounds(0, 0, UI.S(4), UI.S(32));
                    row.Controls.Add(bar);
                }

                int ry = UI.S(32);
                if (r.Expanded)
                {
                    DateTime at = r.At();
                    string fullWhen = at == DateTime.MinValue ? "—"
                        : at.ToString("dddd, dd MMMM yyyy, HH:mm");
                    Label fw = UI.Lbl(fullWhen, Theme.F(8.5f), Theme.Muted, cardBg,
                        UI.S(28), ry, w - UI.S(36), UI.S(20));
                    row.Controls.Add(fw); ry += UI.S(22);
                    if (r.IsRepeating)
                    {
                        Label rep = UI.Lbl("Повтор: " + Recur.Describe(r), Theme.F(8.5f),
                            Theme.Muted, cardBg, UI.S(28), ry, w - UI.S(36), UI.S(20));
                        row.Controls.Add(rep); ry += UI.S(22);
                    }
                    Label how = UI.Lbl(WhereText(r), Theme.F(8.5f), Theme.Muted, cardBg,
                        UI.S(28), ry, w - UI.S(36), UI.S(20));
                    how.AutoEllipsis = true;
                    row.Controls.Add(how); ry += UI.S(24);
                    if (!String.IsNullOrEmpty(r.Desc))
                    {
                        var db = DescBox(r.Desc, UI.S(28), ry, w - UI.S(36));
                        row.Controls.Add(db); ry += db.Height + UI.S(6);
                    }

                    Button delT = UI.Btn("Удалить", Theme.F(8.5f), Theme.Red, cardBg,
                        w - UI.S(80), ry, UI.S(76), UI.S(24));
                    delT.Click += delegate
                    {
                        using (var dlg = new ConfirmDialog("Удалить напоминание «" + rr.Title + "»?"))
                            if (dlg.ShowDialog(this) == DialogResult.OK)
                            { data.Reminders.Remove(rr); Store.Save(data); Render(); Toast("Напоминание удалено"); }
                    };
                    row.Controls.Add(delT);
                    Button edT = UI.Btn("Изменить", Theme.F(8.5f), Theme.Accent, cardBg,
                        w - UI.S(164), ry, UI.S(80), UI.S(24));
                    edT.Click += delegate
                    {
                        if (!CanEdit()) return;
                        using (var d = new ReminderDialog(rr, GetBoard, phoneList))
                            if (d.ShowDialog(this) == DialogResult.OK)
                            { ApplyDialog(rr, d); Store.Save(data); Render(); SyncPhone(true); }
                    };
                    row.Controls.Add(edT);
                    ry += UI.S(30);
                }
                row.Height = ry;
                // The card, its title and its time label all start the same reminder drag, so a
                // press anywhere except the buttons can reorder.
                MakeDraggable(row, "rem", null, r, toggle);
                MakeDraggable(titL, "rem", null, r, toggle);
                MakeDraggable(when, "rem", null, r, toggle);
                content.Controls.Add(row);
                y += row.Height + UI.S(6);
            }
            zones.Add(NewZone("rem", null, data.Reminders.Count, y));
            return y;
        }

        void ApplyDialog(Reminder r, ReminderDialog rd)
        {
            // The schedule is compared before the fields are overwritten; only a change of time or
            // repetition clears Notified and MonthDay, so edits to text alone do not make it fire again.
            bool schedChanged = r.When != rd.RWhen || r.Repeat != rd.RRepeat ||
                r.RepeatN != rd.RN || r.Days != rd.RDays;
            r.Title = rd.RTitle; r.Desc = rd.RDesc;
            r.When = rd.RWhen; r.Repeat = rd.RRepeat; r.RepeatN = rd.RN; r.Days = rd.RDays;
            r.Via = rd.RVia; r.Alert = rd.RAlert; r.SoundId = rd.RSoundId;
            r.SoundFile = rd.RSoundFile; r.Phones = rd.RPhones;
            // Saving the dialog clears the highlight even when only the text changed.
            r.Lit = false;
            if (schedChanged) { r.Notified = false; r.MonthDay = 0; } // новое время → сработает снова
        }

        void AddReminder()
        {
            if (!CanEdit()) return;
            using (var d = new ReminderDialog(null, GetBoard, phoneList))
            {
                if (d.ShowDialog(this) != DialogResult.OK) return;
                var r = new Reminder { Id = UI.NewId() };
                ApplyDialog(r, d);
                // Keeps the list roughly in time order on insert: the new reminder goes before the
                // first one with a later At(), or at the end. With times 09:00, 12:00 and 18:00, a
                // new 10:00 reminder lands at index 1.
                int ins = data.Reminders.FindIndex(x => x.At() > r.At());
                if (ins < 0) data.Reminders.Add(r); else data.Reminders.Insert(ins, r);
                data.ColRem = false;
                Store.Save(data); Render(); SyncPhone(true);
            }
        }

        // Работа с телефоном идёт в фоне; отправка — только при изменении данных
        string phoneKey = "\u0001";
        /// <summary>
        /// phoneKey holds the fingerprint last sent successfully. Its start value cannot equal a
        /// real fingerprint, which begins with the quiet flag's text, so the first check always
        /// sends. phoneAt is the last successful send and phoneTry the last attempt. phoneBusy
        /// keeps one send in flight at a time.
        /// </summary>
        DateTime phoneAt = DateTime.MinValue, phoneTry = DateTime.MinValue;
        volatile bool phoneBusy;

        /// <summary>
        /// State for the phone control channel. phoneLinked says whether the last probe found
        /// phones. phoneLinkCheck throttles probes, phonePushAt and phoneStateKey do the same for
        /// state pushes. The two flags stop overlapping pulls and pushes.
        /// </summary>
        bool phoneLinked;
        DateTime phoneLinkCheck = DateTime.MinValue, phonePushAt = DateTime.MinValue;
        string phoneStateKey = "";
        volatile bool phonePulling, phonePushBusy;
        /// <summary>
        /// Ids of phone commands already applied, to be sent back with the next state push. It is
        /// locked because the push callback removes entries on a pool thread.
        /// </summary>
        readonly List<long> phoneAcks = new List<long>();

        BoardLink board;
        /// <summary>
        /// Created on first use and reused, so dialogs and background calls share one link object.
        /// </summary>
        BoardLink GetBoard()
        {
            if (board == null)
                board = new BoardLink(Store.Dir(), BoardLink.ApiFromEnvironment());
            return board;
        }

        // Отпечаток всего, что влияет на рассылку на телефон: изменилось что-то —
        // расписание отправляется заново
        string PhoneFingerprint()
        {
            // Covers the quiet hours and every open reminder meant for the phone. For example, it
            // starts like True480-540| and then has one id;phones;when;...| block per reminder.
            // Done reminders and reminders not sent to phones are left out, so changing them does
            // not trigger a send.
            var sb = new System.Text.StringBuilder();
            var q = data.QuietRule();
            sb.Append(q.On).Append(q.FromMin).Append('-').Append(q.ToMin).Append('|');
            foreach (var r in data.Reminders)
            {
                if (r.Done || !r.ViaPhone) continue;
                sb.Append(r.Id).Append(';').Append(r.Phones).Append(';')
                    .Append(r.When).Append(';')
                    .Append(r.Repeat).Append(';').Append(r.RepeatN).Append(';')
                    .Append(r.Days).Append(';')
                    .Append(r.Title).Append(';').Append(r.Desc).Append('|');
            }
            return sb.ToString();
        }

        /// <summary>
        /// Sends the reminder schedule in the background. force skips the change test and the
        /// 60-second retry gap. Otherwise a send happens only when the fingerprint differs or 5
        /// hours have passed, and at most once a minute. phoneKey advances only on success, so a
        /// failed send is retried on a later tick.
        /// </summary>
        void SyncPhone(bool force)
        {
            if (phoneBusy) return;
            // Without a local link file, sending is still attempted when some open reminder is
            // meant for the phone. With none, there is nothing to send.
            if (!BoardLink.Exists(Store.Dir()))
            {
                // телефон не привязан — отправлять есть смысл, только если есть напоминания для телефона
                if (!data.Reminders.Any(r => r.ViaPhone && !r.Done)) return;
            }
            string key = PhoneFingerprint();
            DateTime now = DateTime.Now;
            // без изменений — повторная отправка не чаще раза в 5 часов
            bool changed = force || key != phoneKey || now - phoneAt > TimeSpan.FromHours(5);
            if (!changed) return;
            // телефон долго недоступен — не лезть каждый тик, только раз в 60 с
            if (!force && now - phoneTry < TimeSpan.FromSeconds(60)) return;
            phoneTry = now;
            // The schedule is built on the UI thread from the current reminders before queuing, so
            // the pool thread never reads data.Reminders.
            var schedule = BoardLink.BuildItems(data.Reminders, now, data.QuietRule());
            var link = GetBoard();
            phoneBusy = true;
            ThreadPool.QueueUserWorkItem(delegate
            {
                string err;
                bool ok = link.Sync(schedule, out err);
                if (ok) { phoneKey = key; phoneAt = DateTime.Now; }
                phoneBusy = false;
            });
        }

        // Список привязанных телефонов: для строки состояния и для выбора телефона
        // в диалогах задач и напоминаний
        List<KeyValuePair<long, string>> phoneList;
        /// <summary>
        /// phoneNames null means the list has not been fetched since startup or since the phone
        /// dialog closed. An empty list means the link answered with no phones. Both are set
        /// together on the UI thread.
        /// </summary>
        List<string> phoneNames;

        /// <summary>
        /// Runs every timer tick. Without a link file it just refreshes the status bar. Otherwise
        /// it probes the phone list, pushes state when control is enabled, and pulls pending
        /// commands, each on the thread pool.
        /// </summary>
        void PhoneTick()
        {
            if (!BoardLink.Exists(Store.Dir()))
            {
                UpdatePhoneBar(); return;             // ещё не привязан
            }
            DateTime now = DateTime.Now;
            // привязку меняют редко — проверять не чаще раза в 3 минуты
            if (!phoneLinked || now - phoneLinkCheck > TimeSpan.FromMinutes(3))
            {
                // The check time is taken before the probe, so a failed probe is retried 3 minutes
                // later if phones were known, or on the next tick while phoneLinked is false.
                phoneLinkCheck = now;
                var probe = GetBoard();
                ThreadPool.QueueUserWorkItem(delegate
                {
                    string err;
                    var list = probe.PhoneList(out err);
                    // A null list means the call failed; phoneLinked and the displayed names stay
                    // as they were.
                    if (list == null) return;         // связь пропала — попробуем позже
                    var names = list.Select(x => x.Value).ToList();
                    phoneLinked = list.Count > 0;
                    // Names and list are handed to the UI thread with BeginInvoke; an exception
                    // there, for example from a disposed form, is ignored.
                    try { BeginInvoke((Action)delegate
                    { phoneNames = names; phoneList = list; UpdatePhoneBar(); }); }
                    catch { }
                });
            }
            if (!phoneLinked) return;                 // телефонов нет — делать нечего
            // Pushing state and pulling commands happen only when BoardLink.Control returns true
            // for the data folder.
            if (!BoardLink.Control(Store.Dir())) return;
            PushPhoneState(false);
            if (phonePulling) return;
            // phonePulling is cleared in finally so a failed pull does not block later ones.
            // Commands found are applied on the UI thread.
            phonePulling = true; var link = GetBoard();
            ThreadPool.QueueUserWorkItem(delegate
            {
                try
                {
                    string err;
                    var cmds = link.Pull(out err);
                    if (cmds != null && cmds.Count > 0)
                        try { BeginInvoke((Action)delegate { ApplyPhoneCommands(cmds); }); }
                        catch { }
                }
                finally { phonePulling = false; }
            });
        }

        /// <summary>
        /// Builds the board state and uses its JSON text as a change key. A push happens when
        /// forced, when acks are waiting, when the text changed, or after 30 minutes.
        /// </summary>
        void PushPhoneState(bool force)
        {
            if (phonePushBusy) return;
            var st = PhoneControl.BuildState(data.Groups, data.Reminders,
                data.QuietRule(), DateTime.Now);
            string key = ObveMex.Json.Write(st, false);
            List<long> acks;
            // A copy of the ack list is sent. On success only those ids are removed, so acks added
            // while the push was in flight wait for the next one.
            lock (phoneAcks) acks = new List<long>(phoneAcks);
            DateTime now = DateTime.Now;
            bool send = force || acks.Count > 0 || key != phoneStateKey ||
                now - phonePushAt > TimeSpan.FromMinutes(30);
            if (!send) return;
            phonePushBusy = true; var link = GetBoard();
            ThreadPool.QueueUserWorkItem(delegate
            {
                string err;
                bool ok = link.PushState(st, acks, out err);
                if (ok)
                {
                    phoneStateKey = key;
                    phonePushAt = DateTime.Now;
                    lock (phoneAcks) phoneAcks.RemoveAll(x => acks.Contains(x));
                }
                phonePushBusy = false;
            });
        }

        /// <summary>
        /// Commands are ignored entirely while the license forbids editing. Each command needs an
        /// integer id, and one without it is skipped and not acknowledged. The others are applied
        /// through PhoneControl.Apply, and their ids are recorded for acknowledgement whether or
        /// not they changed anything.
        /// </summary>
        void ApplyPhoneCommands(List<Dictionary<string, object>> cmds)
        {
            // без ключа команды с телефона не применяются
            if (!lic.CanEdit) return;
            bool changed = false;
            foreach (var c in cmds)
            {
                long cid;
                if (!ObveMex.Util.IsInt(ObveMex.Json.Get(c, "id"), out cid)) continue;
                var d = ObveMex.Json.Get(c, "data") as Dictionary<string, object>;
                if (PhoneControl.Apply(data.Groups, data.Reminders,
                    ObveMex.Json.GetString(c, "kind"), d ?? new Dictionary<string, object>()))
                    changed = true;
                lock (phoneAcks) phoneAcks.Add(cid);
            }
            // Changes are saved, rendered and sent back as a fresh schedule. The forced state push
            // afterwards runs even without changes so the phone gets the acknowledgements.
            if (changed)
            {
                Store.Save(data);
                Render();
                SyncPhone(true);
            }
            PushPhoneState(true);
        }

        /// <summary>
        /// Lets Fire.Tick advance each reminder for the current time and quiet rule. The computer
        /// signal (sound, balloon) fires only for reminders that fired outside quiet hours and are
        /// set to go to the computer. Reminders missed while the program was closed are listed in
        /// one balloon. Only highlight changes save and rerender here, and SyncPhone(false) runs at
        /// the end of each pass with its own throttles.
        /// </summary>
        void CheckReminders()
        {
            bool changed = false;
            Quiet quiet = data.QuietRule();
            DateTime now = DateTime.Now;
            // о чём сработало, пока программа была закрыта
            var missed = new List<string>();
            bool highlightOpened;
            foreach (var r in data.Reminders)
            {
                var res = Fire.Tick(r, now, quiet, out highlightOpened);
                if (highlightOpened) changed = true;
                if (res.Missed) missed.Add(r.Title);
                if (!res.Fired || res.Quiet) continue; // в тихие часы сигнал не даём
                if (!r.ViaPc) continue;
                if (r.AlertSound) SoundKit.Play(r.SoundId, r.SoundFile);
                if (r.AlertWindow)
                    try
                    {
                        // The balloon title carries the due time from the tick result rather than
                        // the current time, so a late check still shows the scheduled time.
                        tray.ShowBalloonTip(15000, "Напоминание — " + res.Due.ToString("HH:mm"), r.Title,
                            ToolTipIcon.Info);
                    }
                    catch { }
            }
            if (missed.Count > 0)
                try
                {
                    tray.ShowBalloonTip(10000, "Пропущено, пока TrimBoard был закрыт",
                        string.Join("\n", missed.ToArray()), ToolTipIcon.Info);
                }
                catch { }
            if (changed) { Store.Save(data); Render(); }
            SyncPhone(false);
        }

        /// <summary>
        /// After the dialog closes, the phone state is reset to unknown and a forced sync and a
        /// tick run right away, so a new or removed link is picked up without waiting for the
        /// timer.
        /// </summary>
        void ShowPhoneDialog()
        {
            using (var f = new PhoneDialog(GetBoard()))
                f.ShowDialog(this);
            // привязку и список телефонов подхватит следующая проверка
            phoneLinkCheck = DateTime.MinValue; phoneStateKey = ""; phoneLinked = false;
            phoneNames = null; phoneList = null; UpdatePhoneBar();
            SyncPhone(true);
            PhoneTick();
        }
        void ShowQuietDialog()
        {
            using (var d = new QuietDialog(data.QuietRule()))
                if (d.ShowDialog(this) == DialogResult.OK)
                {
                    // Stored as QuietOff, the inverse of the dialog's switch. A forced sync sends
                    // the new quiet rule to the phone schedule.
                    data.QuietOff = !d.ROn;
                    data.QuietFrom = d.RFrom; data.QuietTo = d.RTo;
                    Store.Save(data); SyncPhone(true);
                    Toast(d.ROn ? "Тихие часы: " + d.RFrom + "–" + d.RTo : "Тихие часы выключены");
                }
        }

        // ---------------- мои данные ----------------
        int RenderData(int y, int w)
        {
            // Same structure as the task section, but all items are shown, since data blocks have
            // no archive. A collapsed block adds only 3 pixels below its header and no item zones.
            y = SectionHeader(y, w, "Мои данные", data.FieldCount(), data.ColData,
                delegate { data.ColData = !data.ColData; Store.Save(data); Render(); },
                delegate { AddDataGroupDlg(); }, "Новый блок данных");
            if (data.ColData) return y;

            if (data.DataGroups.Count == 0)
            {
                var lbl = UI.Lbl("Нет блоков — нажмите «+», чтобы создать", Theme.F(8.5f),
                    Theme.Muted, Theme.Bg, UI.S(6), y, w - UI.S(12), UI.S(24));
                content.Controls.Add(lbl);
                return y + UI.S(26);
            }
            for (int gi = 0; gi < data.DataGroups.Count; gi++)
            {
                var grp = data.DataGroups[gi];
                zones.Add(NewZone("dgroup", null, gi, y));
                y = GroupBar(y, w, grp.Name, grp.Collapsed, grp.Items.Count.ToString(),
                    delegate { grp.Collapsed = !grp.Collapsed; Store.Save(data); Render(); },
                    delegate { AddCredDlg(grp); },
                    delegate
                    {
                        if (!CanEdit()) return;
                        using (var d = new GroupDialog(grp.Name))
                            if (d.ShowDialog(this) == DialogResult.OK)
                            { grp.Name = d.RName; Store.Save(data); Render(); }
                    },
                    delegate
                    {
                        var dlg = new ConfirmDialog("Удалить блок «" + grp.Name + "» вместе с полями (" +
                            grp.Items.Count + ")?");
                        try
                        { if (dlg.ShowDialog(this) == DialogResult.OK)
                          { data.DataGroups.Remove(grp); Store.Save(data); Render(); Toast("Блок удалён"); } }
                        finally { if (dlg != null) dlg.Dispose(); }
                    },
                    "Добавить поле в «" + grp.Name + "»", "Удалить блок", "dgroup", grp);
                if (grp.Collapsed) { y += UI.S(3); continue; }

                int x = UI.S(10);
                int cw = w - x;
                if (grp.Items.Count == 0)
                {
                    var l = UI.Lbl("Пусто — нажмите «+»", Theme.F(8.5f), Theme.Muted, Theme.Bg,
                        x + UI.S(6), y, cw, UI.S(22));
                    content.Controls.Add(l);
                    // An empty block still gets an item zone at index 0 so fields can be dragged
                    // into it.
                    zones.Add(NewZone("ditem", grp, 0, y));
                    y += UI.S(24);
                }
                for (int i = 0; i < grp.Items.Count; i++)
                {
                    zones.Add(NewZone("ditem", grp, i, y));
                    y = CredCard(y, x, cw, grp, grp.Items[i]);
                }
                if (grp.Items.Count > 0) zones.Add(NewZone("ditem", grp, grp.Items.Count, y));
                y += UI.S(8);
            }
            zones.Add(NewZone("dgroup", null, data.DataGroups.Count, y));
            return y;
        }

        /// <summary>
        /// Builds one fixed-height field card with its buttons laid out right to left in 28-pixel
        /// steps. For example, with w = 290: delete at 261, edit at 233, copy at 205, eye at 177
        /// for secrets. The name and value labels stop before the leftmost button: wName is 165
        /// with the eye and 193 without.
        /// </summary>
        int CredCard(int y, int x, int w, DataGroup grp, CredItem cur)
        {
            // A non-secret value is always shown. A secret one is shown only while its id is in
            // revealed.
            bool shown = !cur.Secret || revealed.Contains(cur.Id);
            int rowH = UI.S(46);
            var row = new Panel { BackColor = Theme.Card };
            row.SetBounds(x, y, w, rowH);
            int bs = UI.S(26), gp = UI.S(2);
            int bx = w - UI.S(3) - bs;

            Button rmv = UI.Btn(Icons.Del, Theme.Ico(8f), Theme.Muted, Theme.Card, bx, UI.S(10), bs, bs);
            rmv.FlatAppearance.MouseOverBackColor = Theme.Red;
            rmv.Click += delegate
            {
                using (var dlg = new ConfirmDialog("Удалить «" + cur.Name + "»?"))
                    if (dlg.ShowDialog(this) == DialogResult.OK)
                    { grp.Items.Remove(cur); Store.Save(data); Render(); Toast("Удалено"); }
            };
            tip.SetToolTip(rmv, "Удалить"); row.Controls.Add(rmv);
            bx -= bs + gp;

            Button edt = UI.Btn(Icons.Edit, Theme.Ico(8f), Theme.Muted, Theme.Card, bx, UI.S(10), bs, bs);
            edt.Click += delegate
            {
                if (!CanEdit()) return;
                using (var d = new CredDialog(cur, grp.Name))
                    if (d.ShowDialog(this) == DialogResult.OK)
                    {
                        cur.Name = d.RName; cur.Value = d.RValue; cur.Secret = d.RSecret;
                        Store.Save(data); Render();
                    }
            };
            tip.SetToolTip(edt, "Изменить"); row.Controls.Add(edt);
            bx -= bs + gp;

            Button cpy = UI.Btn(Icons.Copy, Theme.Ico(8f), Theme.Accent, Theme.Card, bx, UI.S(10), bs, bs);
            cpy.Click += delegate
            {
                try
                {
                    // An empty value clears the clipboard rather than leaving old content.
                    // Clipboard errors, for example when another process holds it, become a toast.
                    if (string.IsNullOrEmpty(cur.Value)) Clipboard.Clear();
                    else Clipboard.SetText(cur.Value);
                    Toast("Скопировано: " + cur.Name);
                }
                catch { Toast("Не удалось скопировать"); }
            };
            tip.SetToolTip(cpy, "Копировать значение"); row.Controls.Add(cpy);
            bx -= bs + gp;

            if (cur.Secret)
            {
                Button eye = UI.Btn(Icons.Eye, Theme.Ico(8f), shown ? Theme.Accent : Theme.Muted,
                    Theme.Card, bx, UI.S(10), bs, bs);
                eye.Click += delegate
                {
                    if (revealed.Contains(cur.Id)) revealed.Remove(cur.Id);
                    else revealed.Add(cur.Id);
                    Render();
                };
                tip.SetToolTip(eye, shown ? "Скрыть" : "Показать"); row.Controls.Add(eye);
                bx -= bs + gp;
            }

            int wName = bx + bs - UI.S(10);
            if (wName < UI.S(60)) wName = UI.S(60);
            Label nameL = UI.Lbl(cur.Name, Theme.F(7.5f), Theme.Muted, Theme.Card, UI.S(10),
                UI.S(4), wName, UI.S(15));
            nameL.AutoEllipsis = true;
            tip.SetToolTip(nameL, cur.Name + "\nЗажмите и тяните, чтобы переставить");
            // The drag click action does nothing for fields; copying is done by clicking the value
            // label or the copy button.
            MakeDraggable(nameL, "ditem", grp, cur, delegate { });
            MakeDraggable(row, "ditem", grp, cur, delegate { });
            row.Controls.Add(nameL);
            // Masked values show between 6 and 14 dots based on the value length, or 8 for null.
            // For example, length 3 gives 6 dots and length 20 gives 14, so the exact length is
            // not shown.
            string show = shown ? (string.IsNullOrEmpty(cur.Value) ? "—" : cur.Value)
                : new string('•', Math.Min(14, Math.Max(6, cur.Value == null ? 8 : cur.Value.Length)));
            Label valL = UI.Lbl(show, Theme.Mono(9.5f), Theme.Text, Theme.Card, UI.S(10),
                UI.S(20), wName, UI.S(20));
            valL.AutoEllipsis = true;
            valL.Cursor = Cursors.Hand;
            tip.SetToolTip(valL, shown && !string.IsNullOrEmpty(cur.Value)
                ? cur.Name + ": " + cur.Value + "\nКлик — копировать" : "Клик — копировать");
            valL.Click += delegate
            {
                try
                {
                    if (!string.IsNullOrEmpty(cur.Value)) { Clipboard.SetText(cur.Value); Toast("Скопировано: " + cur.Name); }
                }
                catch { }
            };
            row.Controls.Add(valL);

            content.Controls.Add(row);
            return y + rowH + UI.S(6);
        }

        /// <summary>
        /// The archive window gets the shared data, a callback to rerender this list after its
        /// changes, and the edit check to use with itself as owner.
        /// </summary>
        void ShowArchive()
        {
            using (var f = new ArchiveForm(data, delegate { Render(); }, CanEditFrom))
                f.ShowDialog(this);
        }

        // ---------------- папка задачи ----------------
        void OpenTaskFolder(TaskItem t)
        {
            // Without a folder, the open button acts as choose folder. A folder that no longer
            // exists gives a toast instead of starting the file explorer.
            if (String.IsNullOrEmpty(t.Folder)) { PickTaskFolder(t); return; }
            if (!Directory.Exists(t.Folder)) { Toast("Папка не найдена"); return; }
            try { Process.Start("explorer.exe", "\"" + t.Folder + "\""); }
            catch { Toast("Не удалось открыть папку"); }
        }
        void PickTaskFolder(TaskItem t)
        {
            if (!CanEdit()) return;
            string pick = FolderPicker.Pick(this, "Папка для задачи «" + t.Title + "»", t.Folder);
            // A null pick means the dialog was cancelled and the task is left unchanged.
            if (pick == null) return;
            t.Folder = pick; Store.Save(data); Render(); Toast("Папка задана");
        }

        // ---------------- диалоги добавления ----------------
        void AddGroupDlg()
        {
            if (!CanEdit()) return;
            using (var d = new GroupDialog(null))
            {
                if (d.ShowDialog(this) != DialogResult.OK) return;
                var g = new TaskGroup { Id = UI.NewId(), Name = d.RName, Tasks = new List<TaskItem>() };
                data.Groups.Add(g); data.ColTasks = false;
                Store.Save(data); Render();
            }
        }

        /// <summary>
        /// The dialog opens with the clicked group preselected. The group chosen there is clamped
        /// to the last existing group. The new task goes to the top, its group and the section are
        /// expanded, and it starts expanded when it has a description.
        /// </summary>
        void AddTask(TaskGroup grp)
        {
            if (!CanEdit()) return;
            int pick = data.Groups.IndexOf(grp);
            using (var d = new TaskDialog(null, data.Groups, pick < 0 ? 0 : pick, phoneList))
            {
                if (d.ShowDialog(this) != DialogResult.OK) return;
                var t = new TaskItem { Id = UI.NewId(), Title = d.RTitle, Desc = d.RDesc,
                    Status = d.RStatus, Folder = d.RFolder, Phones = d.RPhones,
                    Expanded = !String.IsNullOrEmpty(d.RDesc) };
                var target = data.Groups[Math.Min(d.RGroup, data.Groups.Count - 1)];
                target.Tasks.Insert(0, t); target.Collapsed = false;
                data.ColTasks = false; Store.Save(data); Render();
            }
        }

        void EditTask(TaskGroup grp, TaskItem cur)
        {
            if (!CanEdit()) return;
            int pick = data.Groups.IndexOf(grp);
            using (var d = new TaskDialog(cur, data.Groups, pick < 0 ? 0 : pick, phoneList))
            {
                if (d.ShowDialog(this) != DialogResult.OK) return;
                cur.Title = d.RTitle; cur.Desc = d.RDesc; cur.Status = d.RStatus; cur.Folder = d.RFolder;
                cur.Phones = d.RPhones;
                var target = data.Groups[Math.Min(d.RGroup, data.Groups.Count - 1)];
                // A task moved to another group goes to the top of that group. Staying in the same
                // group keeps its position.
                if (!ReferenceEquals(target, grp))
                { grp.Tasks.Remove(cur); target.Tasks.Insert(0, cur); target.Collapsed = false; }
                Store.Save(data); Render();
            }
        }

        /// <summary>
        /// Field and block additions also expand the block and the section so the new entry is
        /// visible at once.
        /// </summary>
        void AddCredDlg(DataGroup grp)
        {
            if (!CanEdit()) return;
            using (var d = new CredDialog(null, grp.Name))
            {
                if (d.ShowDialog(this) != DialogResult.OK) return;
                AddCred(grp, d.RName, d.RValue, d.RSecret);
                grp.Collapsed = false; data.ColData = false;
                Store.Save(data); Render();
            }
        }
        void AddDataGroupDlg()
        {
            if (!CanEdit()) return;
            using (var d = new GroupDialog(null))
            {
                if (d.ShowDialog(this) != DialogResult.OK) return;
                var g = new DataGroup { Id = UI.NewId(), Name = d.RName, Items = new List<CredItem>() };
                data.DataGroups.Add(g); data.ColData = false;
                Store.Save(data); Render();
            }
        }

        // ---------------- окно: изменение размера за края и углы ----------------
        protected override void WndProc(ref Message m)
        {
            // Lets the default hit test run first. Only points it reports as client area (1) are
            // reassigned: 6 scaled pixels at the left, right and bottom edges resize, and the top
            // 2 pixels drag the window. That gives the frameless form resize borders.
            const int WmNcHitTest = 0x84;
            if (m.Msg == WmNcHitTest)
            {
                base.WndProc(ref m);
                if ((int)m.Result == 1)
                {
                    // lParam carries screen coordinates as two signed 16-bit halves. The short
                    // casts keep negative values on monitors left of or above the primary one.
                    Point p = PointToClient(new Point((short)(m.LParam.ToInt32() & 0xffff),
                        (short)((m.LParam.ToInt32() >> 16) & 0xffff)));
                    int b = UI.S(6);
                    bool L = p.X <= b, R = p.X >= ClientSize.Width - b, B = p.Y >= ClientSize.Height - b;
                    bool T = p.Y <= 2; // по самому верху окна — перетаскивание как за заголовок
                    // Only the bottom corners resize diagonally; the top edge is reserved for
                    // moving.
                    if (B && R) m.Result = (IntPtr)17;       // HTBOTTOMRIGHT
                    else if (B && L) m.Result = (IntPtr)16;  // HTBOTTOMLEFT
                    else if (B) m.Result = (IntPtr)15;       // HTBOTTOM
                    else if (L) m.Result = (IntPtr)10;       // HTLEFT
                    else if (R) m.Result = (IntPtr)11;       // HTRIGHT
                    else if (T) m.Result = (IntPtr)2;        // HTCAPTION
                }
                return;
            }
            base.WndProc(ref m);
        }
        /// <summary>
        /// Draws a 1-pixel border in the hover color just inside the client area.
        /// </summary>
        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);
            // без рамки окно почти сливается с фоном и не видно, где оно кончается
            using (var pen = new Pen(Theme.Hover))
                e.Graphics.DrawRectangle(pen, 0, 0, ClientSize.Width - 1, ClientSize.Height - 1);
        }

        /// <summary>
        /// Application-wide wheel filter. Wheel messages with the pointer over the viewport are
        /// consumed (true): over a scrollable description they scroll it by three lines, otherwise
        /// they scroll the list. All other messages pass through.
        /// </summary>
        class WheelFilter : IMessageFilter
        {
            [DllImport("user32.dll")]
            static extern IntPtr WindowFromPoint(Point p);
            [DllImport("user32.dll")]
            static extern IntPtr SendMessage(IntPtr h, int msg, IntPtr wp, IntPtr lp);
            MainForm f;
            public WheelFilter(MainForm form) { f = form; }
            public bool PreFilterMessage(ref Message m)
            {
                if (m.Msg != 0x020A) return false;     // WM_MOUSEWHEEL
                if (!f.PointOverViewport(Cursor.Position)) return false;
                // The window under the pointer is looked up directly because wheel messages
                // usually go to the focused control, not the one under the mouse.
                var under = Control.FromHandle(WindowFromPoint(Cursor.Position));
                if (under is TextBox tb && tb.Tag is DescScroll ds)
                {
                    // колесо над описанием листает его содержимое
                    int dtl = (short)((m.WParam.ToInt64() >> 16) & 0xffff);
                    ds.ScrollLines(dtl > 0 ? -3 : 3);
                    return true;
                }
                // The high word of wParam is the signed wheel delta. Each 120-unit notch scrolls
                // 56 scaled pixels the opposite way: +120 moves the list up by 56, -240 down by
                // 112. Integer division drops partial notches below 120.
                int d = (short)((m.WParam.ToInt64() >> 16) & 0xffff);
                f.ScrollBy(-(d / 120) * UI.S(56));
                return true;
            }
        }

        // прокрутка длинного описания своей полосой (колесо мыши листает его)
        public class DescScroll
        {
            /// <summary>
            /// Edit-control messages: line count, first visible line, and relative line scrolling,
            /// all sent to the text box handle.
            /// </summary>
            const int EM_LINESCROLL = 0x0B6, EM_GETFIRSTVISIBLELINE = 0x0CE, EM_GETLINECOUNT = 0x0BA;
            public TextBox Box;
            public Panel Track, Thumb;
            public int LineH;
            /// <summary>
            /// The number of whole lines that fit in the box height, at least 1, set by DescBox.
            /// </summary>
            public int ViewLines;
            bool drag;
            int grabY, grabLine;
            public int Total() { return (int)UI.SendMessage(Box.Handle, EM_GETLINECOUNT, 0, 0); }
            public int First() { return (int)UI.SendMessage(Box.Handle, EM_GETFIRSTVISIBLELINE, 0, 0); }
            /// <summary>
            /// Scrolls by d lines, negative meaning up, and then moves the thumb to match the new
            /// first line.
            /// </summary>
            public void ScrollLines(int d) { UI.SendMessage(Box.Handle, EM_LINESCROLL, 0, d); Update(); }
            public void Update()
            {
                if (Track == null || !Box.IsHandleCreated) return;
                int total = Total(), first = First(), run = total - ViewLines;
                if (run <= 0) { Thumb.Visible = false; return; }
                Thumb.Visible = true;
                int th2 = Track.Height, th = Math.Max(UI.S(20), th2 * ViewLines / total);
                if (th > th2) th = th2;
                Thumb.Height = th;
                Thumb.Top = th2 - th <= 0 ? 0 : first * (th2 - th) / run;
            }
            /// <summary>
            /// Wires the thumb drag and refreshes after key, mouse and handle events. Cursor keys
            /// or selection can scroll the text box by themselves, and the thumb would otherwise
            /// not follow.
            /// </summary>
            public void Attach()
            {
                Thumb.MouseDown += delegate { drag = true; grabY = Cursor.Position.Y; grabLine = First(); Thumb.BackColor = Theme.Accent; };
                Thumb.MouseMove += delegate
                {
                    if (!drag) return;
                    int total = Total(), run = total - ViewLines, runPx = Track.Height - Thumb.Height;
                    if (run <= 0 || runPx <= 0) return;
                    // Converts the pointer travel since the grab into a target line and scrolls by
                    // the difference from the current first line. For example, run 15 and 75 free
                    // pixels make a 10-pixel drag two lines.
                    int wantLine = grabLine + (Cursor.Position.Y - grabY) * run / runPx;
                    ScrollLines(wantLine - First());
                };
                Thumb.MouseUp += delegate { drag = false; Thumb.BackColor = Theme.Hover; };
                Box.KeyUp += delegate { Update(); };
                Box.MouseUp += delegate { Update(); };
                Box.HandleCreated += delegate { Update(); };
            }
        }
    }
}
