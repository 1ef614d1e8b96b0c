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
            var groups = new List<TaskGroup>
            {
                new TaskGroup { Id = "g1", Name = "Первая", Tasks = new List<TaskItem>() },
                new TaskGroup { Id = "g2", Name = "Вторая", Tasks = new List<TaskItem>() },
            };
            using (var d = new TaskDialog(null, groups, 0, null))
            {
                d.Show();
                var title = d.Controls.OfType<TextBox>().First();
                var group = d.Controls.OfType<ComboBox>().Last();
                var save = d.Controls.OfType<Button>().First(b => b.Text == "Сохранить");
                Assert.Equal(new object[] { "Первая", "Вторая" }, group.Items.Cast<object>().ToArray());
                Assert.Equal(0, group.SelectedIndex);

                save.PerformClick();
                Assert.Equal(DialogResult.None, d.DialogResult);
                Assert.True(d.Visible);

                title.Text = "  Позвонить  ";
                group.SelectedIndex = 1;
                save.PerformClick();
                Assert.Equal(DialogResult.OK, d.DialogResult);
                Assert.Equal("Позвонить", d.RTitle);
                Assert.Equal(1, d.RGroup);
                Assert.Equal("new", d.RStatus);
            }
        }
    }
}
