/*
 * Shared RGB colors for the flat button styles: blue text and border on white, white text on dark
 * blue, and a lighter shade of each background for hover.
 */
using System.Drawing;


namespace _2ndboot
{
    public class Constant
    {
        public Constant() { }
        public static readonly Color TEXT_COLOR_BLUE = Color.FromArgb(42, 132, 234);
        public static readonly Color TEXT_COLOR_WHITE = Color.FromArgb(255, 255, 255);
        public static readonly Color BKG_COLOR_WHITE = Color.FromArgb(255, 255, 255);
        public static readonly Color BKG_COLOR_WHITE_HOVER = Color.FromArgb(216, 230, 243);
        public static readonly Color BKG_COLOR_BLUE = Color.FromArgb(0, 67, 132);
        public static readonly Color BKG_COLOR_BLUE_HOVER = Color.FromArgb(0, 97, 177);
        public static readonly Color BORDER_COLOR_BLUE = Color.FromArgb(0, 67, 132);
        public static readonly Color FOCUS_BORDER_COLOR_WHITE = Color.FromArgb(255, 255, 255);
        /// <summary>
        /// Same RGB value as BKG_COLOR_BLUE and BORDER_COLOR_BLUE, despite the name.
        /// </summary>
        public static readonly Color FOCUS_BORDER_COLOR_GREY = Color.FromArgb(0, 67, 132);
    }
}
