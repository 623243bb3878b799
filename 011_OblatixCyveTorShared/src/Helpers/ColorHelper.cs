using System.Drawing;

namespace Oblatix.CyveTor.Shared.Helpers
{
    public static partial class ColorHelper
    {
        public static Color RgbValuesToColor(int red, int green, int blue)
        {
            return Color.FromArgb(red, green, blue);
        }

        /// <summary>
        /// "#RRGGBB".
        /// </summary>
        public static string ToRgbString(Color color)
        {
            return $"#{color.R:X2}{color.G:X2}{color.B:X2}";
        }
    }
}
