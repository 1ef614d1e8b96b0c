/*
 * Named one-character strings, each a single escaped code point, that the app draws as glyphs by
 * showing them in the icon font named in the class summary.
 */
using System.Drawing;
using System.Windows.Forms;

namespace MyTaskTracker
{
    /// <summary>Иконки в стиле Fluent UI — шрифт Segoe MDL2 Assets.</summary>
    public static class Icons
    {
        /// <summary>
        /// Each value is one UTF-16 character, so it fits in any text property as-is.
        /// </summary>
        public const string More = "\uE712", Add = "\uE710", Copy = "\uE8C8", Del = "\uE74D", Edit = "\uE70F";
        public const string Down = "\uE70D", Up = "\uE70E";
        public const string Eye = "\uE7B3", Close = "\uE8BB", Min = "\uE921", Check = "\uE73E", Color = "\uE790";
        public const string Folder = "\uEC50", SetFolder = "\uE71B", Clock = "\uEC92";
        public const string Archive = "\uEC5B", Restore = "\uE845";
    }
}
