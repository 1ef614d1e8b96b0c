/*
 * Holds the colour palettes and the fonts that the UI draws with. Theme.All lists the palettes,
 * Cur is the active one, and Apply switches it by id. The static colour properties and MenuColors
 * read Cur on every access, so controls pick up a new palette the next time they read these
 * values. The font helpers return a new Font on each call.
 */
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;

namespace MyTaskTracker
{
    public class Palette
    {
        public string Id, Name;
        public bool Dark;
        public Color Bg, Head, Card, Hover, Inset, Text, Muted, Accent, Green, Orange, Red;
        private static Color C(string hex) { return ColorTranslator.FromHtml(hex); }
        /// <summary>
        /// Each colour string goes through ColorTranslator.FromHtml, so every argument must be a
        /// form it accepts, such as "#RRGGBB". A bad string throws, and because All builds its
        /// palettes in a static initializer, that would make the whole Theme type fail to
        /// initialize.
        /// </summary>
        public static Palette Make(string id, string name, bool dark, string bg, string head, string card, string hover,
                                   string inset, string text, string muted, string accent, string green, string orange, string red)
        {
            return new Palette { Id = id, Name = name, Dark = dark, Bg = C(bg), Head = C(head), Card = C(card), Hover = C(hover),
                Inset = C(inset), Text = C(text), Muted = C(muted), Accent = C(accent), Green = C(green), Orange = C(orange), Red = C(red) };
        }
    }

    public static class Theme
    {
        /// <summary>
        /// Order matters here: All[0] is the default for Cur and the fallback for any unknown id in
        /// Apply.
        /// </summary>
        public static readonly List<Palette> All = new List<Palette>
        {
            //   id, name, dark?, bg, head, card, hover, inset, text, muted, accent, green, orange, red
            Palette.Make("obvemex","ObveMex", true,  "#101A2D","#0B1322","#1B2842","#223458","#16213A","#E9EEF7","#A8B4C8","#2F6BFF","#3CC47C","#E0A040","#E06A6A"),
            Palette.Make("graphite","Графит",   true,  "#1B1C21","#23252D","#2A2C34","#343742","#1F2027","#E9EAEE","#989EAA","#4C8DFF","#4FB477","#E0A040","#E06A6A"),
            Palette.Make("midnight","Полночь",  true,  "#101828","#17223A","#1C2942","#26375A","#0C1421","#E6ECF7","#8FA0BC","#5B9DFF","#46C08A","#E5A54B","#E8707F"),
            Palette.Make("forest",  "Хвоя",     true,  "#141C19","#1B2724","#20302B","#2B403A","#101816","#E4EDE8","#8CA79C","#4FBF95","#4FBF95","#DFA455","#DF7070"),
            Palette.Make("mocha",   "Мокко",    true,  "#1C1917","#272220","#2F2926","#3D3631","#201C1A","#F0E9E3","#A99C90","#CE8B45","#84A96C","#D8A25A","#D97066"),
            Palette.Make("light",   "Светлая",  false, "#F1F2F5","#E4E7ED","#FFFFFF","#D6DAE3","#EDEFF3","#1C1F26","#68707E","#2F6BD8","#1F8F55","#B5761A","#CB4444"),
            Palette.Make("sky",     "Небо",     false, "#EDF3FA","#DBE7F6","#FFFFFF","#C7D9F0","#E5EEF8","#16212E","#5B7086","#1F6FEB","#1B9459","#AF7314","#C34450"),
            Palette.Make("cream",   "Крем",     false, "#F6F1E7","#EBE3D3","#FFFDF8","#DDD2BD","#F0EADD","#2A251D","#796D5C","#A9622B","#5E8C4A","#B5821F","#B34D4D")
        };

        /// <summary>
        /// Each property reads Cur at call time instead of caching a value, so colours copied out
        /// before an Apply keep the old palette.
        /// </summary>
        public static Color Bg { get { return Cur.Bg; } }
        public static Color Head { get { return Cur.Head; } }
        public static Color Card { get { return Cur.Card; } }
        public static Color Hover { get { return Cur.Hover; } }
        public static Color Inset { get { return Cur.Inset; } }
        public static Color Text { get { return Cur.Text; } }
        public static Color Muted { get { return Cur.Muted; } }
        public static Color Accent { get { return Cur.Accent; } }
        public static Color Green { get { return Cur.Green; } }
        public static Color Orange { get { return Cur.Orange; } }
        public static Color Red { get { return Cur.Red; } }

        /// <summary>
        /// This field is declared after All because static initializers run in textual order, so
        /// All is already filled when All[0] is read.
        /// </summary>
        public static Palette Cur = All[0];
        /// <summary>
        /// An unknown, null or empty id falls back to All[0] instead of leaving Cur null, so a
        /// theme id loaded from a file cannot break the colour properties.
        /// </summary>
        public static void Apply(string id) { Palette p = All.Find(x => x.Id == id); Cur = p != null ? p : All[0]; }

        /// <summary>
        /// Every helper constructs a new Font, and the caller owns disposing it.
        /// </summary>
        public static Font F(float s) { return new Font("Segoe UI", s); }
        public static Font FB(float s) { return new Font("Segoe UI", s, FontStyle.Bold); }
        public static Font FS(float s) { return new Font("Segoe UI", s, FontStyle.Strikeout); }
        public static Font Mono(float s) { return new Font("Consolas", s); }
        public static Font Ico(float s) { return new Font("Segoe MDL2 Assets", s); }
    }

    // Цвета меню по текущей теме.
    public class MenuColors : ProfessionalColorTable
    {
        /// <summary>
        /// These overrides of the professional renderer's colour table map the drop-down background
        /// and the image margin to Head, borders, selection and separators to Hover, pressed items
        /// to Head, and check marks to Accent. All of them are read from Theme each time they are
        /// requested.
        /// </summary>
        public override Color ToolStripDropDownBackground { get { return Theme.Head; } }
        public override Color ImageMarginGradientBegin { get { return Theme.Head; } }
        public override Color ImageMarginGradientMiddle { get { return Theme.Head; } }
        public override Color ImageMarginGradientEnd { get { return Theme.Head; } }
        public override Color MenuBorder { get { return Theme.Hover; } }
        public override Color MenuItemBorder { get { return Theme.Hover; } }
        public override Color MenuItemSelected { get { return Theme.Hover; } }
        public override Color MenuItemSelectedGradientBegin { get { return Theme.Hover; } }
        public override Color MenuItemSelectedGradientEnd { get { return Theme.Hover; } }
        public override Color MenuItemPressedGradientBegin { get { return Theme.Head; } }
        public override Color MenuItemPressedGradientEnd { get { return Theme.Head; } }
        public override Color SeparatorDark { get { return Theme.Hover; } }
        public override Color SeparatorLight { get { return Theme.Hover; } }
        public override Color CheckBackground { get { return Theme.Accent; } }
        public override Color CheckSelectedBackground { get { return Theme.Accent; } }
        public override Color CheckPressedBackground { get { return Theme.Accent; } }
    }
}
