/*
 * Edits a reminder in a modal form: the title, the date and time, the repeat rule, where it is
 * delivered (computer and/or phone) and how it alerts on the computer. The constructor builds the
 * controls, loads them from the passed reminder or from defaults, and only then wires the event
 * handlers. Every handler that changes what is shown calls RelayoutAll, which re-stacks the
 * visible controls top to bottom and resizes the form to fit them. Accept validates the input and
 * copies it into the public R* fields before closing with OK. A sound file imported during the
 * session is deleted if the dialog ends any other way.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.IO;
using System.Windows.Forms;

namespace MyTaskTracker
{
    public class ReminderDialog : BaseDialog
    {
        /// <summary>
        /// Index-aligned with RepeatCodes: the combo's selected index picks the code. Entry 1
        /// ("hours1") is a UI-only code that Accept stores as "hours" with step 1.
        /// </summary>
        private static readonly string[] RepeatTitles = new string[]
            { "Не повторять", "Каждый час", "Каждые N минут", "Каждые N часов", "Каждый день", "По дням недели", "Раз в месяц" };
        private static readonly string[] RepeatCodes = new string[]
            { "", "hours1", "minutes", "hours", "days", "week", "month" };
        private static readonly string[] DayNames = new string[] { "Пн", "Вт", "Ср", "Чт", "Пт", "Сб", "Вс" };

        private TextBox tbTitle, tbDesc;
        private DateTimePicker dpDate, dpTime;
        private ComboBox cbRepeat, cbSound;
        private NumericUpDown nudN;
        /// <summary>
        /// Checkbox i stands for day number i + 1 in the comma-separated day list that Accept
        /// writes and Recur.DaySet reads back.
        /// </summary>
        private FlatCheck[] dayChk = new FlatCheck[7];
        private FlatCheck chkPc, chkPhone, chkSound, chkWindow;
        private Label capTitle, capDate, capTime, capRepeat, capN, capWhere, capHow, capDesc;
        private Label lblFile, lblPhone;
        private Button btnFile, btnPlay, btnPhone;
        private Button okb, cancelb;
        private Panel daysPanel;
        private Func<BoardLink> boardGetter;
        /// <summary>
        /// Name of the chosen custom sound. It is combined with SoundKit.SoundsDir() when the file
        /// has to be deleted.
        /// </summary>
        private string soundFile;
        /// <summary>
        /// Name of the file imported in this dialog session, if any. It is tracked so the copy can
        /// be deleted if it is replaced or the dialog is not confirmed.
        /// </summary>
        private string importedNow;
        private bool loading;

        /// <summary>
        /// Results for the caller, filled by Accept. Read them only when DialogResult is OK,
        /// because a failed check in Accept can return after some of them are already set.
        /// </summary>
        public string RTitle, RDesc, RWhen, RRepeat, RDays, RVia, RAlert, RSoundId, RSoundFile, RPhones;
        public int RN;
        private PhonePick pickPhones;
        private Label capPick;

        /// <summary>
        /// The phone picker is created only when more than one phone is passed; with zero or one
        /// phone, pickPhones stays null and no phone selection is stored.
        /// </summary>
        public ReminderDialog(Reminder it, Func<BoardLink> getBoard, List<KeyValuePair<long, string>> phones)
            : base(it == null ? "Новое напоминание" : "Изменить напоминание", UI.S(380), UI.S(560))
        {
            boardGetter = getBoard;
            if (phones != null && phones.Count > 1)
            {
                capPick = Cap("Каким телефонам придёт и кто его видит", 0, 0, 10);
                pickPhones = new PhonePick(phones, it == null ? "" : it.Phones);
                Controls.Add(capPick);
                Controls.Add(pickPhones);
            }
            capTitle = Cap("Название", 0, 0, 10);
            tbTitle = MakeBox(0, 0, 10, UI.S(24), false);
            capDate = Cap("Дата", 0, 0, 10);
            capTime = Cap("Время", 0, 0, 10);
            dpDate = new DateTimePicker { Format = DateTimePickerFormat.Custom, CustomFormat = "dd.MM.yyyy", Font = Theme.F(9.5f) };
            dpDate.CalendarMonthBackground = Theme.Card; dpDate.CalendarForeColor = Theme.Text;
            dpDate.CalendarTitleBackColor = Theme.Head; dpDate.CalendarTitleForeColor = Theme.Text;
            dpDate.CalendarTrailingForeColor = Theme.Muted;
            dpTime = new DateTimePicker { Format = DateTimePickerFormat.Custom, CustomFormat = "HH:mm", ShowUpDown = true, Font = Theme.F(9.5f) };

            capRepeat = Cap("Повтор", 0, 0, 10);
            cbRepeat = MakeCombo(0, 0, 10);
            foreach (string t in RepeatTitles) cbRepeat.Items.Add(t);
            capN = Cap("Шаг", 0, 0, 10);
            nudN = new NumericUpDown { Minimum = 1, Maximum = 999, Value = 15, BackColor = Theme.Inset, ForeColor = Theme.Text, Font = Theme.F(9.5f), BorderStyle = BorderStyle.FixedSingle };
            daysPanel = new Panel { BackColor = Theme.Bg };
            for (int i = 0; i < 7; i++)
            {
                FlatCheck c = new FlatCheck();
                c.Text = DayNames[i]; c.Font = Theme.F(8.5f); c.ForeColor = Theme.Text; c.BackColor = Theme.Bg;
                c.FlatStyle = FlatStyle.Flat; c.Checked = i < 5;
                dayChk[i] = c; daysPanel.Controls.Add(c);
            }

            capWhere = Cap("Где напомнить", 0, 0, 10);
            chkPc = Chk("На компьютере");
            chkPhone = Chk("На телефоне (Telegram)");
            // Подпись под чекбоксом «На телефоне»: привязан ли телефон к боту напоминаний.
            lblPhone = UI.Lbl("", Theme.F(8f), Theme.Muted, Theme.Bg, 0, 0, 10, UI.S(16));
            btnPhone = UI.Btn("Привязать…", Theme.F(8.5f), Theme.Accent, Theme.Bg, 0, 0, UI.S(100), UI.S(22));

            capHow = Cap("Как напомнить на компьютере", 0, 0, 10);
            chkSound = Chk("Звук");
            chkWindow = Chk("Окно");
            cbSound = MakeCombo(0, 0, 10);
            foreach (string s in SoundKit.Ids) cbSound.Items.Add(SoundKit.Title(s));
            cbSound.Items.Add(SoundKit.Title("file"));
            btnPlay = UI.Btn("▶", Theme.F(9f), Theme.Accent, Theme.Head, 0, 0, UI.S(34), UI.S(24));
            btnFile = UI.Btn("Файл…", Theme.F(8.5f), Theme.Text, Theme.Head, 0, 0, UI.S(70), UI.S(24));
            lblFile = UI.Lbl("", Theme.F(8f), Theme.Muted, Theme.Bg, 0, 0, 10, UI.S(16));
            lblFile.AutoEllipsis = true;

            capDesc = Cap("Описание (необязательно)", 0, 0, 10);
            tbDesc = MakeBox(0, 0, 10, UI.S(70), true);

            cancelb = UI.Btn("Отмена", Theme.F(9f), Theme.Muted, Theme.Head, 0, 0, UI.S(85), UI.S(30));
            // Escape triggers this button through CancelButton; the FormClosed handler then
            // removes any sound imported in this session.
            cancelb.Click += delegate { DialogResult = DialogResult.Cancel; Close(); };
            okb = UI.Btn("Сохранить", Theme.FB(9f), Color.White, Theme.Accent, 0, 0, UI.S(85), UI.S(30));
            okb.Click += delegate { Accept(); };
            AcceptButton = okb; CancelButton = cancelb;

            foreach (Control c in new Control[]
            {
                capTitle, tbTitle, capDate, capTime, dpDate, dpTime,
                capRepeat, cbRepeat, capN, nudN, daysPanel,
                capWhere, chkPc, chkPhone, lblPhone, btnPhone,
                capHow, chkSound, chkWindow, cbSound, btnPlay, btnFile, lblFile,
                capDesc, tbDesc, cancelb, okb
            }) Controls.Add(c);

            // Default time for a new reminder is the next full hour, e.g. 14:37 becomes 15:37 and
            // then 15:00; at 23:20 AddHours rolls over to 00:00 the next day.
            DateTime now = DateTime.Now.AddHours(1);
            now = new DateTime(now.Year, now.Month, now.Day, now.Hour, 0, 0);
            string sid = "pip";
            bool pc = true, phone = false, aSnd = true, aWin = true;
            if (it != null)
            {
                tbTitle.Text = it.Title; tbDesc.Text = it.Desc ?? "";
                // A stored time equal to DateTime.MinValue is treated as unset, so the rounded
                // default is kept.
                if (it.At() > DateTime.MinValue) now = it.At();
                pc = it.ViaPc; phone = it.ViaPhone; aSnd = it.AlertSound; aWin = it.AlertWindow;
                if (!string.IsNullOrEmpty(it.SoundId)) sid = it.SoundId;
                soundFile = it.SoundFile;
                int ri = 0;
                if (it.IsRepeating)
                {
                    // A stored "hours" rule with step 1 maps back to the "every hour" entry; any
                    // other step uses the generic N-hours entry. An unknown code gives -1 and
                    // falls back to index 0.
                    if (it.Repeat == "hours" && it.Step == 1) ri = 1; else ri = Array.IndexOf(RepeatCodes, it.Repeat);
                    if (ri < 0) ri = 0;
                    // Clamped to the spinner's 1..999 range, because NumericUpDown throws if Value
                    // is set outside Minimum/Maximum.
                    if (it.Repeat == "minutes" || it.Repeat == "hours") nudN.Value = Math.Max(1, Math.Min(999, it.Step));
                    HashSet<int> set = Recur.DaySet(it.Days);
                    // An empty stored day set leaves the default Monday–Friday checks (i < 5) in
                    // place, rather than clearing all days.
                    if (set.Count > 0) for (int i = 0; i < 7; i++) dayChk[i].Checked = set.Contains(i + 1);
                }
                cbRepeat.SelectedIndex = ri;
            }
            else cbRepeat.SelectedIndex = 0;

            dpDate.Value = now; dpTime.Value = now;
            chkPc.Checked = pc; chkPhone.Checked = phone;
            chkSound.Checked = aSnd; chkWindow.Checked = aWin;
            int q = Array.IndexOf(SoundKit.Ids, sid);
            // The combo holds every SoundKit id followed by one "file" entry at index Ids.Length.
            // An unknown id selects entry 0.
            cbSound.SelectedIndex = sid == "file" ? SoundKit.Ids.Length : (q < 0 ? 0 : q);
            // A "file" sound with no stored file name falls back to the first built-in sound, so
            // the list never shows an empty custom choice.
            if (sid == "file" && string.IsNullOrEmpty(soundFile)) cbSound.SelectedIndex = 0;
            loading = false;

            // The handlers are attached after the initial values are set, so loading an existing
            // reminder neither rounds its time nor opens the file picker.
            cbRepeat.SelectedIndexChanged += delegate
            {
                // Switching to hourly repeat drops the minutes, e.g. 09:40 becomes 09:00.
                if (!loading && cbRepeat.SelectedIndex == 1) dpTime.Value = dpTime.Value.Date.AddHours(dpTime.Value.Hour);
                RelayoutAll();
            };
            cbSound.SelectedIndexChanged += delegate
            {
                // Picking the custom-file entry with no file yet opens the picker. If nothing is
                // imported, ChooseFile resets the index to 0, which re-enters this handler without
                // reopening the picker.
                if (!loading && cbSound.SelectedIndex == SoundKit.Ids.Length && string.IsNullOrEmpty(soundFile)) ChooseFile();
                RelayoutAll();
            };
            chkSound.CheckedChanged += delegate { RelayoutAll(); };
            chkPc.CheckedChanged += delegate { RelayoutAll(); };
            chkPhone.CheckedChanged += delegate { RelayoutAll(); };
            btnPlay.Click += delegate { SoundKit.Play(CurrentSoundId(), soundFile); };
            btnFile.Click += delegate { ChooseFile(); };
            btnPhone.Click += delegate
            {
                // After the phone-binding dialog closes, the relayout re-reads the binding state,
                // so the label and button text update.
                using (PhoneDialog ph = new PhoneDialog(boardGetter())) ph.ShowDialog(this);
                RelayoutAll();
            };
            FormClosed += delegate
            {
                // Only an import from this session is removed; a file the reminder already had
                // before opening is never deleted here. Delete errors are ignored.
                if (DialogResult != DialogResult.OK && importedNow != null)
                {
                    try { File.Delete(Path.Combine(SoundKit.SoundsDir(), importedNow)); }
                    catch { }
                }
            };
            RelayoutAll();
            Shown += delegate { tbTitle.Focus(); };
        }

        private FlatCheck Chk(string text)
        {
            return new FlatCheck { Text = text, Font = Theme.F(9f), ForeColor = Theme.Text, BackColor = Theme.Bg, FlatStyle = FlatStyle.Flat };
        }

        // Выбранный звук: id из SoundKit или "file".
        private string CurrentSoundId()
        {
            int i = cbSound.SelectedIndex;
            // No selection counts as the default built-in sound.
            if (i < 0) return "pip";
            if (i < SoundKit.Ids.Length) return SoundKit.Ids[i];
            return "file";
        }

        private string RepeatCode()
        {
            int i = cbRepeat.SelectedIndex;
            return i < 0 ? "" : RepeatCodes[i];
        }

        private void ChooseFile()
        {
            using (OpenFileDialog d = new OpenFileDialog())
            {
                d.Title = "Звук напоминания";
                d.Filter = "Звуковые файлы (WAV, MP3, WMA)|*.wav;*.mp3;*.wma";
                if (d.ShowDialog(this) == DialogResult.OK)
                {
                    try
                    {
                        // ImportFile returns the name the copy is kept under, which may differ
                        // from the picked file's name. A failure leaves soundFile unchanged and
                        // shows a warning.
                        string kept = SoundKit.ImportFile(d.FileName);
                        // Replacing an import from this same session deletes the earlier copy, unless
                        // it is the file just imported.
                        if (importedNow != null && importedNow != kept)
                        {
                            try { File.Delete(Path.Combine(SoundKit.SoundsDir(), importedNow)); }
                            catch { }
                        }
                        importedNow = kept; soundFile = kept;
                        // The label shows the original file name, not the name of the imported
                        // copy.
                        lblFile.Text = Path.GetFileName(d.FileName);
                    }
                    catch (Exception ex) { MessageBox.Show(this, ex.Message, "Звук напоминания", MessageBoxButtons.OK, MessageBoxIcon.Warning); }
                }
            }
            // This runs after a cancelled pick too, so the "file" entry can stay selected only
            // when a file name exists.
            if (string.IsNullOrEmpty(soundFile)) cbSound.SelectedIndex = 0;
        }

        private void RelayoutAll()
        {
            // Each row advances y only if it is visible, so hidden sections take no space. The
            // final y decides the form height.
            SuspendLayout();
            int pad = UI.S(14);
            int w = ClientSize.Width - 2 * pad, y = UI.S(46);

            capTitle.SetBounds(pad, y, w, UI.S(16)); y += UI.S(18);
            tbTitle.SetBounds(pad, y, w, UI.S(24)); y += UI.S(34);

            // Two columns with a 16-unit gap: for w = 352, half is 168 and the second column
            // starts at pad + 184.
            int half = (w - UI.S(16)) / 2;
            capDate.SetBounds(pad, y, half, UI.S(16));
            capTime.SetBounds(pad + half + UI.S(16), y, half, UI.S(16)); y += UI.S(18);
            dpDate.SetBounds(pad, y, half, UI.S(24));
            dpTime.SetBounds(pad + half + UI.S(16), y, half, UI.S(24)); y += UI.S(34);

            string rep = RepeatCode();
            bool everyN = rep == "minutes" || rep == "hours";

            capRepeat.SetBounds(pad, y, w - UI.S(100), UI.S(16));
            capN.Visible = nudN.Visible = everyN;
            capN.SetBounds(pad + w - UI.S(90), y, UI.S(90), UI.S(16));
            y += UI.S(18);
            // The repeat combo narrows by 100 only while the step spinner is shown beside it.
            cbRepeat.SetBounds(pad, y, everyN ? w - UI.S(100) : w, UI.S(24));
            nudN.SetBounds(pad + w - UI.S(90), y, UI.S(90), UI.S(24));
            y += UI.S(34);

            bool weekly = rep == "week";
            daysPanel.Visible = weekly;
            if (weekly)
            {
                daysPanel.SetBounds(pad, y, w, UI.S(24));
                // Integer division can leave a few pixels unused at the right edge, e.g. 352 / 7
                // gives cells of 50 and fills 350.
                int cell = w / 7;
                for (int i = 0; i < 7; i++) dayChk[i].SetBounds(i * cell, 0, cell, UI.S(24));
                y += UI.S(30);
            }

            capWhere.SetBounds(pad, y, w, UI.S(16)); y += UI.S(18);
            chkPc.SetBounds(pad, y, half, UI.S(22));
            chkPhone.SetBounds(pad + half + UI.S(16), y, half + UI.S(10), UI.S(22)); y += UI.S(24);
            bool viaPhone = chkPhone.Checked;
            lblPhone.Visible = btnPhone.Visible = viaPhone;
            if (viaPhone)
            {
                // The binding state is read from the data directory on every relayout, so it
                // reflects changes made in PhoneDialog.
                bool occ = BoardLink.Exists(SoundKit.DataDir());
                lblPhone.Text = occ ? "Бот @TrimBoard_bot" : "Телефон ещё не привязан";
                btnPhone.Text = occ ? "Телефоны…" : "Привязать…";
                lblPhone.SetBounds(pad + UI.S(4), y + UI.S(3), w - UI.S(110), UI.S(16));
                btnPhone.SetBounds(pad + w - UI.S(100), y, UI.S(100), UI.S(22)); y += UI.S(28);
            }
            else y += UI.S(6);
            if (pickPhones != null)
            {
                // The picker follows the phone checkbox; its height comes from its own RowsHeight,
                // so the layout grows with the number of phones.
                capPick.Visible = pickPhones.Visible = viaPhone;
                if (viaPhone)
                {
                    capPick.SetBounds(pad, y, w, UI.S(16)); y += UI.S(18);
                    pickPhones.SetBounds(pad, y, w, pickPhones.RowsHeight); y += pickPhones.RowsHeight + UI.S(8);
                }
            }

            bool viaPc = chkPc.Checked;
            capHow.Visible = chkSound.Visible = chkWindow.Visible = viaPc;
            bool sound = viaPc && chkSound.Checked;
            cbSound.Visible = btnPlay.Visible = sound;
            bool own = sound && CurrentSoundId() == "file";
            btnFile.Visible = lblFile.Visible = own;
            if (viaPc)
            {
                capHow.SetBounds(pad, y, w, UI.S(16)); y += UI.S(18);
                chkSound.SetBounds(pad, y, half, UI.S(22));
                chkWindow.SetBounds(pad + half + UI.S(16), y, half, UI.S(22)); y += UI.S(26);
                if (sound)
                {
                    // With a custom file, the combo shrinks by 76 and the play button moves left,
                    // leaving the right edge for the file button. btnFile gets bounds even when
                    // hidden.
                    int fileW = own ? UI.S(76) : 0;
                    cbSound.SetBounds(pad, y, w - UI.S(40) - fileW, UI.S(24));
                    btnPlay.SetBounds(pad + w - UI.S(34) - fileW, y, UI.S(34), UI.S(24));
                    btnFile.SetBounds(pad + w - UI.S(70), y, UI.S(70), UI.S(24));
                    y += UI.S(30);
                    if (own)
                    {
                        // Filled only while empty, so a name set by ChooseFile is not overwritten.
                        // For an existing reminder it shows the stored file name.
                        if (lblFile.Text.Length == 0) lblFile.Text = string.IsNullOrEmpty(soundFile) ? "файл не выбран" : soundFile;
                        lblFile.SetBounds(pad + UI.S(4), y, w - UI.S(8), UI.S(16)); y += UI.S(20);
                    }
                }
            }

            capDesc.SetBounds(pad, y, w, UI.S(16)); y += UI.S(18);
            tbDesc.SetBounds(pad, y, w, UI.S(70)); y += UI.S(82);

            okb.SetBounds(ClientSize.Width - UI.S(98), y, UI.S(85), UI.S(30));
            cancelb.SetBounds(ClientSize.Width - UI.S(190), y, UI.S(85), UI.S(30));
            // The form height is set from the content, so toggling sections grows or shrinks the
            // window; the buttons sit 44 units above the bottom edge.
            ClientSize = new Size(ClientSize.Width, y + UI.S(44));
            ResumeLayout();
            Invalidate();
        }

        private void Accept()
        {
            // An empty or whitespace-only title keeps the dialog open with focus on the title box.
            if (tbTitle.Text.Trim().Length == 0) { tbTitle.Focus(); return; }
            // Напоминание на телефон выбрано, но ни один телефон не отмечен: не закрываем окно.
            if (pickPhones != null && chkPhone.Checked && !pickPhones.AnyChecked) { pickPhones.Focus(); return; }
            // Phones are recorded only when phone delivery is on and a picker exists; otherwise an
            // empty string is stored.
            RPhones = pickPhones != null && chkPhone.Checked ? pickPhones.Value : "";
            RTitle = tbTitle.Text.Trim(); RDesc = tbDesc.Text.Trim();
            // Date comes from one picker and hour and minute from the other, and seconds are
            // dropped. The invariant format gives, e.g., "2024-03-05 09:00" whatever the system
            // culture.
            DateTime at = dpDate.Value.Date.Add(new TimeSpan(dpTime.Value.Hour, dpTime.Value.Minute, 0));
            RWhen = at.ToString("yyyy-MM-dd HH:mm", System.Globalization.CultureInfo.InvariantCulture);
            string rep = RepeatCode();
            RN = 1; RDays = null; RRepeat = "";
            // Mapping of UI codes to stored rules: "hours1" stores "hours" with N = 1, and the
            // N-minute and N-hour rules take N from the spinner. Daily and monthly rules keep N =
            // 1, and a non-repeating reminder stores an empty rule.
            if (rep == "hours1") { RRepeat = "hours"; RN = 1; }
            else if (rep == "minutes" || rep == "hours") { RRepeat = rep; RN = (int)nudN.Value; }
            else if (rep == "days" || rep == "month") RRepeat = rep;
            else if (rep == "week")
            {
                List<string> days = new List<string>();
                for (int i = 0; i < 7; i++) if (dayChk[i].Checked) days.Add((i + 1).ToString());
                // A weekly rule with no days checked keeps the dialog open. With Monday to Friday
                // checked, RDays becomes "1,2,3,4,5".
                if (days.Count == 0) { daysPanel.Focus(); return; }
                RRepeat = "week"; RDays = string.Join(",", days.ToArray());
            }
            RVia = Reminder.MakeVia(chkPc.Checked, chkPhone.Checked);
            // The alert flags are stored only when computer delivery is on, so phone-only
            // reminders carry no sound or window alert.
            RAlert = Reminder.MakeAlert(chkPc.Checked && chkSound.Checked, chkPc.Checked && chkWindow.Checked);
            RSoundId = CurrentSoundId();
            RSoundFile = RSoundId == "file" ? soundFile : null;
            // A custom sound without a file is saved as the default built-in sound, and RSoundFile
            // stays null.
            if (RSoundId == "file" && string.IsNullOrEmpty(RSoundFile)) RSoundId = "pip";
            DialogResult = DialogResult.OK;
            Close();
        }
    }
}
