using System;
using System.Drawing;
using System.Security.Cryptography;
using System.Text;

namespace Oblatix.CyveTor.Shared.Helpers
{
    public static partial class RandomColorGenerator
    {
        /// <summary>
        /// A color picked from the seed's hash, so one seed always gives the same color (in every
        /// process); saturation and lightness stay in a readable range.
        /// </summary>
        public static Color GetRandomColor(string seed)
        {
            byte[] hash;
            using (var md5 = MD5.Create())
                hash = md5.ComputeHash(Encoding.UTF8.GetBytes(seed ?? string.Empty));

            var hue = BitConverter.ToUInt16(hash, 0) % 360;
            var saturation = 0.45 + hash[2] / 255.0 * 0.3;
            var lightness = 0.45 + hash[3] / 255.0 * 0.2;
            return FromHsl(hue, saturation, lightness);
        }

        private static Color FromHsl(double hue, double saturation, double lightness)
        {
            var chroma = (1 - Math.Abs(2 * lightness - 1)) * saturation;
            var x = chroma * (1 - Math.Abs(hue / 60 % 2 - 1));
            var m = lightness - chroma / 2;
            double r, g, b;
            if (hue < 60) { r = chroma; g = x; b = 0; }
            else if (hue < 120) { r = x; g = chroma; b = 0; }
            else if (hue < 180) { r = 0; g = chroma; b = x; }
            else if (hue < 240) { r = 0; g = x; b = chroma; }
            else if (hue < 300) { r = x; g = 0; b = chroma; }
            else { r = chroma; g = 0; b = x; }
            return Color.FromArgb((int)Math.Round((r + m) * 255), (int)Math.Round((g + m) * 255), (int)Math.Round((b + m) * 255));
        }
    }
}
