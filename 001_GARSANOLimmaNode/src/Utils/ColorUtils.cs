using System;
using System.Collections.Generic;
using System.Drawing;

namespace GARSANO.LimmaNode.Utils
{
    public static class ColorUtils
    {
        /// <summary>
        /// Returns count colours whose channels move from color1 towards color2 in equal steps of
        /// difference / count. For example 0 to 100 in 4 steps gives 25, 50, 75, 100, and 100 to 0
        /// gives 75, 50, 25, 0. A count of zero throws on the division.
        /// </summary>
        public static IEnumerable<Color> Interpolate(Color color1, Color color2, int count)
        {
            int r = (color2.R - color1.R) / count;
            int g = (color2.G - color1.G) / count;
            int b = (color2.B - color1.B) / count;
            int currR = color1.R + r, currG = color1.G + g, currB = color1.B + b;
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
