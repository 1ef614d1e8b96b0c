/*
 * Shows the system folder browser, owned by the given window and with a caption and starting
 * folder, and returns the chosen path, or null when the user cancels.
 */
using System.Windows.Forms;

namespace MyTaskTracker
{
    public static class FolderPicker
    {
        /// <summary>Выбранная папка или null, если выбор отменён.</summary>
        public static string Pick(IWin32Window owner, string title, string start)
        {
            using (FolderBrowserDialog d = new FolderBrowserDialog())
            {
                d.Description = title;
                d.SelectedPath = start ?? "";
                return d.ShowDialog(owner) == DialogResult.OK ? d.SelectedPath : null;
            }
        }
    }
}
