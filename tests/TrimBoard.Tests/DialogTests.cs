/*
 * Drives the app's WinForms dialogs directly. Each test shows a form, finds its controls by type
 * and by the order they were added, types values, clicks with PerformClick, then reads the
 * dialog's R* result properties and DialogResult. One test also checks the QR matrix shape. The
 * archive test first points TRIMBOARD_DATA_DIR at a temp folder, so the Store.Load check reads
 * only what the form itself saved.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using MyTaskTracker;
using Xunit;

namespace TrimBoard.Tests
{
    public class DialogTests
    {
        [Fact]
        public void QrCodeHasTheSizeOfItsVersionWithoutQuietZone()
        {
            // The matrix carries no quiet-zone border, so its side must be 17 plus 4 per version:
            // 21 for version 1, 25 for version 2, and so on.
            bool[,] m = QrCode.Encode("https://t.me/TrimBoard_bot?start=0a1b2c3d");
            int n = m.GetLength(0);
            Assert.Equal(n, m.GetLength(1));
            Assert.True(n >= 21 && (n - 17) % 4 == 0, "size " + n);
            // The finder pattern starts in the very corner: dark ring, light ring, dark centre.
            Assert.True(m[0, 0] && m[6, 0] && m[0, 6] && !m[1, 1] && m[3, 3]);
        }

        [Fact]
        public void TaskDialogReturnsTitleAndChosenGroupAndNeedsATitle()
        {
            // Two empty groups are enough to check that the combo box lists the group names in
            // list order.
            var groups = new List<TaskGroup>
            {
                new TaskGroup { Id = "g1", Name = "Первая", Tasks = new List<TaskItem>() },
                new TaskGroup { Id = "g2", Name = "Вторая", Tasks = new List<TaskItem>() },
            };
            using (var d = new TaskDialog(null, groups, 0, null))
            {
                // PerformClick only raises Click on a button that can be selected, and that needs
                // the form shown; without Show the clicks below would do nothing.
                d.Show();
                // These lookups rely on the order the dialog adds its controls: the first TextBox
                // is the title and the last ComboBox is the group picker. Reordering the dialog's
                // Controls.Add calls breaks them.
                var title = d.Controls.OfType<TextBox>().First();
                var group = d.Controls.OfType<ComboBox>().Last();
                var save = d.Controls.OfType<Button>().First(b => b.Text == "Сохранить");
                Assert.Equal(new object[] { "Первая", "Вторая" }, group.Items.Cast<object>().ToArray());
                Assert.Equal(0, group.SelectedIndex);

                // The title is still empty, so saving is refused: DialogResult stays None and the
                // form stays open.
                save.PerformClick();
                Assert.Equal(DialogResult.None, d.DialogResult);
                Assert.True(d.Visible);

                // The padding checks that RTitle comes back trimmed, and index 1 checks that
                // RGroup is the picked index.
                title.Text = "  Позвонить  ";
                group.SelectedIndex = 1;
                save.PerformClick();
                Assert.Equal(DialogResult.OK, d.DialogResult);
                Assert.Equal("Позвонить", d.RTitle);
                Assert.Equal(1, d.RGroup);
                // A task created in this dialog gets status "new".
                Assert.Equal("new", d.RStatus);
            }
        }

        [Fact]
        public void ReminderDialogBuildsRepeatAndRefusesAWeekWithoutDays()
        {
            using (var d = new ReminderDialog(null, null, null))
            {
                d.Show();
                d.Controls.OfType<TextBox>().First().Text = " Полив ";
                var repeat = d.Controls.OfType<ComboBox>().First();
                var save = d.Controls.OfType<Button>().First(b => b.Text == "Сохранить");
                // The weekday boxes are found as the one panel holding exactly seven check boxes.
                // List index 0 is day 1, so ticking indexes 1 and 3 gives RDays "2,4".
                var days = d.Controls.OfType<Panel>().Single(p => p.Controls.OfType<CheckBox>().Count() == 7).Controls.OfType<CheckBox>().ToList();
                // Index 5 of the repeat combo is the weekly choice, as the "week" asserted for
                // RRepeat shows.
                repeat.SelectedIndex = 5;
                foreach (var c in days) c.Checked = false;
                save.PerformClick();
                Assert.Equal(DialogResult.None, d.DialogResult);

                days[1].Checked = true; days[3].Checked = true;
                save.PerformClick();
                Assert.Equal(DialogResult.OK, d.DialogResult);
                Assert.Equal("Полив", d.RTitle);
                Assert.Equal("week", d.RRepeat);
                Assert.Equal("2,4", d.RDays);
                Assert.Equal("pc", d.RVia);
                Assert.Equal("both", d.RAlert);
                Assert.Equal("pip", d.RSoundId);
                // With no reminder passed in, the proposed time is always on the hour.
                Assert.Matches("^\\d{4}-\\d{2}-\\d{2} \\d{2}:00$", d.RWhen);
            }
            // Saving an existing reminder unchanged keeps its When, Repeat, RepeatN and Via. With
            // Via "phone", RAlert comes back "none".
            using (var d = new ReminderDialog(new Reminder { Title = "Вода", When = "2026-03-02 10:30", Repeat = "minutes", RepeatN = 45, Via = "phone" }, null, null))
            {
                d.Show();
                d.Controls.OfType<Button>().First(b => b.Text == "Сохранить").PerformClick();
                Assert.Equal(new[] { "2026-03-02 10:30", "minutes", "phone", "none" }, new[] { d.RWhen, d.RRepeat, d.RVia, d.RAlert });
                Assert.Equal(45, d.RN);
            }
        }

        [Fact]
        public void ArchiveRestoresOnlyWhenEditingIsAllowed()
        {
            // This must be set before the form is built and before Store.Load, so both use the
            // same empty temp folder.
            Environment.SetEnvironmentVariable("TRIMBOARD_DATA_DIR", Kit.TempDir());
            var task = new TaskItem { Id = "t1", Title = "Старое", Archived = true, ArchivedAt = "2026-03-01 10:00" };
            var data = AppData.Fresh();
            data.Groups.Add(new TaskGroup { Id = "g", Name = "Мои", Tasks = new List<TaskItem> { task, new TaskItem { Id = "t2", Title = "Текущее" } } });
            bool allowed = false;
            int changed = 0;
            // The second argument counts change callbacks. The third decides whether editing is
            // allowed, and reads the captured local, so flipping allowed during the test changes
            // the answer.
            using (var f = new ArchiveForm(data, delegate { changed++; }, w => allowed))
            {
                f.Show();
                var list = f.Controls.OfType<Panel>().Single(p => p.AutoScroll);
                // The restore button is found again on every call because clicking may rebuild the
                // rows; it is picked out by its glyph text.
                Func<Button> restore = () => list.Controls.OfType<Panel>().SelectMany(r => r.Controls.OfType<Button>()).First(b => b.Text == "\uE845");
                var row = list.Controls.OfType<Panel>().Last();
                // The stored ArchivedAt string is shown reformatted as day.month.year time.
                Assert.Contains(row.Controls.OfType<Label>(), l => l.Text.Contains("в архиве с 01.03.2026 10:00"));
                // While editing is not allowed the click changes nothing and fires no change
                // callback, which is why changed ends at 1.
                restore().PerformClick();
                Assert.True(task.Archived);
                allowed = true;
                restore().PerformClick();
                Assert.False(task.Archived);
                Assert.Equal(1, changed);
                // Restoring also writes to disk, so a fresh Load sees the task unarchived.
                Assert.False(Store.Load().Groups[0].Tasks[0].Archived);
                // The only archived task is gone, so the list shows its empty-archive label.
                Assert.Contains(list.Controls.OfType<Label>(), l => l.Visible && l.Text.StartsWith("Архив пуст"));
            }
        }
    }
}
