using System;
using System.Collections.Generic;
using System.Drawing;

namespace GARSANO.LimmaNode.Utils
{
    public static class ColorUtils
    {
        /// <summary>
        /// Returns count colours whose channels rise in equal steps of |difference| / count. For
        /// example 0 to 100 in 4 steps gives 25, 50, 75, 100. A count of zero throws on the
        /// division.
        /// </summary>
        public static IEnumerable<Color> Interpolate(Color color1, Color color2, int count)
        {
            int r = Math.Abs(color1.R - color2.R) / count;
            int g = Math.Abs(color1.G - color2.G) / count;
            int b = Math.Abs(color1.B - color2.B) / count;
            int currR = r, currG = g, currB = b;
            for (int i = 0; i < count; i++)
            {
                yield return Color.FromArgb(currR, currG, currB);
                currR += r;
                currG += g;
                currB += b;
            }
        }
    }
}
