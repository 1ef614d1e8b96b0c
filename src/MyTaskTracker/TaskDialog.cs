/*
 * Builds the modal dialog used to create or edit a task. BaseDialog supplies a borderless,
 * centred, topmost window with its own header, themed field factories and a Save/Cancel pair.
 * PhonePick is a panel of check boxes, one per contact phone, whose selection is read back as a
 * single string. TaskDialog lays its fields out top to bottom with a running y offset, sizes the
 * window to fit, and fills the fields from the task when one is passed in. Save validates the
 * input, copies it into the public R fields and closes with OK, so callers should read those
 * fields only after an OK result.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Windows.Forms;

namespace MyTaskTracker
{
    public class BaseDialog : Form
    {
        protected Panel head;

        /// <summary>
        /// The header starts at (1,1) and is w-2 wide, which leaves a one-pixel margin on every
        /// side for the outline drawn in OnPaint.
        /// </summary>
        public BaseDialog(string caption, int w, int h)
        {
            FormBorderStyle = FormBorderStyle.None;
            StartPosition = FormStartPosition.CenterParent;
            BackColor = Theme.Bg;
            ShowInTaskbar = false;
            TopMost = true;
            ClientSize = new Size(w, h);
            Padding = new Padding(1);
            head = new Panel();
            head.BackColor = Theme.Head;
            head.SetBounds(1, 1, w - 2, UI.S(34));
            var t = UI.Lbl(caption, Theme.FB(9.5f), Theme.Text, Theme.Head, UI.S(12), 0, w - UI.S(60), UI.S(34));
            head.Controls.Add(t);
            var x = UI.Btn(Icons.Close, Theme.Ico(8f), Theme.Muted, Theme.Head, w - UI.S(36), UI.S(4), UI.S(28), UI.S(26));
            x.Click += (s, e) => { DialogResult = DialogResult.Cancel; Close(); };
            head.Controls.Add(x);
            // The same handler is attached to both the header and the caption label, because the
            // label covers most of the header; only a left press does anything.
            MouseEventHandler down = (s, e) =>
            {
                if (e.Button == MouseButtons.Left) { UI.ReleaseCapture(); UI.SendMessage(Handle, 0xA1, 2, 0); }
            };
            head.MouseDown += down;
            t.MouseDown += down;
            Controls.Add(head);
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);
            // The width and height are reduced by one because DrawRectangle covers one extra
            // pixel, and the outline would otherwise fall outside the client area.
            using (var p = new Pen(Theme.Hover)) e.Graphics.DrawRectangle(p, 0, 0, ClientSize.Width - 1, ClientSize.Height - 1);
        }

        protected TextBox MakeBox(int x, int y, int w, int h, bool multi)
        {
            var b = new TextBox
            {
                BackColor = Theme.Inset,
                ForeColor = Theme.Text,
                BorderStyle = BorderStyle.FixedSingle,
                Font = Theme.F(10f),
                Multiline = multi,
            };
            // A multiline box accepts Enter as a new line, so Enter typed into it does not trigger
            // the dialog's AcceptButton (Save).
            if (multi) { b.ScrollBars = ScrollBars.Vertical; b.AcceptsReturn = true; }
            b.SetBounds(x, y, w, h);
            return b;
        }

        protected ComboBox MakeCombo(int x, int y, int w)
        {
            // DropDownList restricts the selection to listed items, which is what lets callers map
            // SelectedIndex straight back to a value.
            var c = new ComboBox
            {
                DropDownStyle = ComboBoxStyle.DropDownList,
                FlatStyle = FlatStyle.Flat,
                BackColor = Theme.Inset,
                ForeColor = Theme.Text,
                Font = Theme.F(9.5f),
            };
            c.SetBounds(x, y, w, UI.S(24));
            return c;
        }

        protected Label Cap(string s, int x, int y, int w)
        {
            return UI.Lbl(s, Theme.F(8f), Theme.Muted, Theme.Bg, x, y, w, UI.S(16));
        }

        /// <summary>
        /// The buttons are right-aligned against the ClientSize width read at call time, so the
        /// width must be final before this is called. Enter fires ok, which must close the dialog
        /// itself, and Escape fires Cancel.
        /// </summary>
        protected void AddOkCancel(int y, EventHandler ok)
        {
            int w = ClientSize.Width;
            var cancel = UI.Btn("Отмена", Theme.F(9f), Theme.Muted, Theme.Head, w - UI.S(190), y, UI.S(85), UI.S(30));
            cancel.Click += (s, e) => { DialogResult = DialogResult.Cancel; Close(); };
            var save = UI.Btn("Сохранить", Theme.FB(9f), Color.White, Theme.Accent, w - UI.S(98), y, UI.S(85), UI.S(30));
            save.Click += ok;
            Controls.Add(cancel);
            Controls.Add(save);
            AcceptButton = save;
            CancelButton = cancel;
        }
    }

    // список телефонов с галочками (множественный выбор)
    public class PhonePick : Panel
    {
        /// <summary>
        /// Phones beyond this count get no check box at all.
        /// </summary>
        public const int MaxRows = 8;
        /// <summary>
        /// ids runs parallel to boxes: ids[i] is the phone key behind boxes[i].
        /// </summary>
        private readonly List<long> ids = new List<long>();
        private readonly List<CheckBox> boxes = new List<CheckBox>();

        public PhonePick(List<KeyValuePair<long, string>> phones, string current)
        {
            BackColor = Theme.Bg;
            var sel = PhoneSet.Parse(current);
            // An empty current string parses to an empty set, so every row starts checked.
            bool all = sel.Count == 0; // пусто = в контакт
            int n = 0;
            foreach (var ph in phones)
            {
                if (n >= MaxRows) break;
                n++;
                var cb = new FlatCheck();
                // Unnamed phones are labelled with their 1-based position, e.g. "Телефон 2".
                cb.Text = string.IsNullOrEmpty(ph.Value) ? "Телефон " + n : ph.Value;
                cb.Font = Theme.F(9f);
                cb.ForeColor = Theme.Text;
                cb.BackColor = Theme.Bg;
                cb.FlatStyle = FlatStyle.Flat;
                cb.TabStop = false;
                cb.AutoSize = false;
                cb.Checked = all || sel.Contains(ph.Key);
                ids.Add(ph.Key);
                boxes.Add(cb);
                Controls.Add(cb);
            }
        }

        // высота панели = число строк × UI.S(22)
        public static int HeightFor(int phones)
        {
            // For example, 3 phones give 66 unscaled pixels, while 12 phones are capped at 8 rows
            // and give 176.
            return UI.S(22) * Math.Min(phones, MaxRows);
        }

        public int RowsHeight { get { return UI.S(22) * boxes.Count; } }
        public bool AnyChecked { get { return boxes.Any(b => b.Checked); } }

        /// <summary>
        /// With ids [10, 20, 30] and only the first and third checked, this returns
        /// PhoneSet.Join([10, 30]). With all three checked, it returns "". The count is compared
        /// against the shown boxes, not the full phone list.
        /// </summary>
        public string Value
        {
            get
            {
                var sel = new List<long>();
                for (int i = 0; i < boxes.Count; i++)
                    if (boxes[i].Checked) sel.Add(ids[i]);
                // все выбраны = обычная задача (телефон контакта)
                return sel.Count == boxes.Count ? "" : PhoneSet.Join(sel);
            }
        }

        /// <summary>
        /// Each row is placed at i × UI.S(22) across the full width; AutoSize is off so these
        /// bounds stay as set.
        /// </summary>
        protected override void OnLayout(LayoutEventArgs e)
        {
            base.OnLayout(e);
            for (int i = 0; i < boxes.Count; i++)
                boxes[i].SetBounds(0, i * UI.S(22), Width, UI.S(22));
        }
    }

    public class TaskDialog : BaseDialog
    {
        TextBox tbTitle, tbDesc, tbFolder;
        ComboBox cbStatus, cbGroup;
        PhonePick pick;
        /// <summary>
        /// These fields are filled only when Save passes validation.
        /// </summary>
        public string RTitle, RDesc, RStatus, RFolder, RPhones;
        public int RGroup;

        // it == null: создание задачи; иначе редактирование существующей
        public TaskDialog(TaskItem it, List<TaskGroup> groups, int groupIndex, List<KeyValuePair<long, string>> phones)
            : base(it == null ? "НОВАЯ ЗАДАЧА" : "РЕДАКТИРОВАТЬ ЗАДАЧУ", UI.S(460), UI.S((phones == null || phones.Count <= 1) ? 420 : 420 + 2 + PhonePick.HeightFor(phones.Count) + 28))
        {
            int pad = UI.S(20);
            int y = UI.S(48);
            Controls.Add(Cap("НАЗВАНИЕ", pad, y, UI.S(150)));
            Controls.Add(Cap("СТАТУС", UI.S(190), y, UI.S(120)));
            Controls.Add(Cap("ГРУППА", UI.S(330), y, UI.S(110)));
            y += UI.S(16);
            tbTitle = MakeBox(pad, y, UI.S(150), UI.S(26), false);
            Controls.Add(tbTitle);
            cbStatus = MakeCombo(UI.S(190), y, UI.S(120));
            cbStatus.Items.AddRange(new object[] { "Новая", "В работе", "Готово" });
            Controls.Add(cbStatus);
            cbGroup = MakeCombo(UI.S(330), y, UI.S(110));
            Controls.Add(cbGroup);
            y += UI.S(42);
            Controls.Add(Cap("ОПИСАНИЕ", pad, y, UI.S(300)));
            y += UI.S(16);
            tbDesc = MakeBox(pad, y, UI.S(415), UI.S(70), true);
            Controls.Add(tbDesc);
            y += UI.S(84);
            Controls.Add(Cap("ПАПКА (ИЗ ПРОВОДНИКА)", pad, y, UI.S(300)));
            y += UI.S(16);
            tbFolder = MakeBox(pad, y, UI.S(375), UI.S(26), false);
            Controls.Add(tbFolder);
            y += UI.S(34);
            // The picker appears only when the contact has at least two phones; otherwise pick
            // stays null.
            if (phones != null && phones.Count > 1)
            {
                // телефоны контакта – множественный выбор (галочки)
                Controls.Add(Cap("ТЕЛЕФОНЫ", pad, y, UI.S(300)));
                y += UI.S(16);
                // A new task passes "", so all phones start checked.
                pick = new PhonePick(phones, it == null ? "" : it.Phones);
                pick.SetBounds(pad, y, UI.S(415), PhonePick.HeightFor(phones.Count));
                Controls.Add(pick);
                y += pick.Height + UI.S(8);
            }
            // This recomputes the height from the real layout, replacing the estimate passed to
            // the base constructor. The buttons sit at y+22 and are 30 tall, which leaves a
            // 16-pixel bottom margin.
            ClientSize = new Size(ClientSize.Width, y + UI.S(68));
            Button br = UI.Btn("...", Theme.FB(9.5f), Theme.Text, Theme.Head, UI.S(405), tbFolder.Top, UI.S(30), UI.S(26));
            br.Click += BrowseFolder;
            Controls.Add(br);
            // заполнение
            if (it != null) tbTitle.Text = it.Title;
            // A null task or "new" maps to 0 and "work" to 1. Any other status shows as "Готово"
            // and is saved back as "done".
            cbStatus.SelectedIndex = it == null || it.Status == "new" ? 0 : (it.Status == "work" ? 1 : 2);
            // RGroup is an index into the given groups, in the same order.
            foreach (TaskGroup g in groups) cbGroup.Items.Add(g.Name);
            // groupIndex must be -1 or a valid index into groups, or WinForms throws.
            cbGroup.SelectedIndex = groupIndex;
            if (it != null) tbDesc.Text = it.Desc;
            if (it != null && it.IsFile)
            {
                // For a file task the box shows the file's directory, so Save returns that
                // directory rather than the file path.
                tbFolder.Text = Path.GetDirectoryName(it.Folder);
            }
            else if (it != null)
            {
                tbFolder.Text = it.Folder;
            }
            else
            {
                tbFolder.Text = "";
            }
            AddOkCancel(y + UI.S(22), (s, e) =>
            {
                // A blank title keeps the dialog open and moves focus to the title.
                if (tbTitle.Text.Trim().Length == 0) { tbTitle.Focus(); return; }
                // Saving requires at least one checked phone, so Value never returns an empty
                // explicit selection.
                if (pick != null && !pick.AnyChecked) { pick.Focus(); return; }
                // Without a picker, an edited task keeps its stored phones and a new task gets "".
                RPhones = pick == null ? (it == null ? "" : it.Phones) : pick.Value;
                RTitle = tbTitle.Text.Trim();
                RDesc = tbDesc.Text.Trim();
                RStatus = cbStatus.SelectedIndex == 1 ? "work" : (cbStatus.SelectedIndex == 2 ? "done" : "new");
                RFolder = tbFolder.Text.Trim();
                // With no group selected, the first group is used.
                RGroup = cbGroup.SelectedIndex < 0 ? 0 : cbGroup.SelectedIndex;
                DialogResult = DialogResult.OK;
                Close();
            });
            Shown += (s, e) => tbTitle.Focus();
        }

        void BrowseFolder(object sender, EventArgs e)
        {
            string start = tbFolder.Text.Trim();
            string p = FolderPicker.Pick(this, "Папка задачи", start);
            // A null result from the picker leaves the typed path unchanged.
            if (p != null) tbFolder.Text = p;
        }
    }
}
