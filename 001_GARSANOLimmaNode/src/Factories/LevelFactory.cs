/*
 * Builds colour-coded levels for a numeric data distribution, with thresholds at powers of ten
 * across the decades between the lower and upper value.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using Thermo.Magellan.EntityDataFramework.ReportFile;
using Thermo.Magellan.Utilities;

namespace GARSANO.LimmaNode.Factories
{
    public static class LevelFactory
    {
        public static IEnumerable<DataDistributionLevel<double>> Create(double minValue, double maxValue)
        {
            var levels = new List<DataDistributionLevel<double>>();
            Range<double> range = Range.Create(minValue, maxValue);
            // Decade exponents: a range of 100 to 1e6 gives minPow 2 and maxPow 7, and a lower
            // limit of zero or below starts at decade 0.
            int minPow = range.LowerLimit <= 0 ? 0 : Convert.ToInt32(Math.Floor(Math.Log10(range.LowerLimit)));
            int maxPow = Convert.ToInt32(Math.Floor(Math.Log10(range.UpperLimit))) + 1;

            var values = new List<double>();
            // Spans under six decades also get a 1.5× step per decade, so 2 to 7 gives 1e3, 1.5e3
            // up to 1e6, 1.5e6; wider spans get powers of ten only.
            if (maxPow - minPow < 6)
            {
                for (int i = minPow + 1; i < maxPow; i++)
                {
                    values.Add(Math.Pow(10, i));
                    values.Add(Math.Pow(10, i) * 1.5);
                }
            }
            else
            {
                for (int i = minPow + 1; i < maxPow; i++) values.Add(Math.Pow(10, i));
            }

            if (values.Count == 0)
            {
                levels.Add(new DataDistributionLevel<double>(1, "name", "desc", "terms", Color.FromArgb(255, 0x40, 0), Math.Pow(10, maxPow)));
                return levels;
            }

            levels.Add(new DataDistributionLevel<double>(1, "> 0", "> 0", string.Empty, Color.FromArgb(0, Color.AliceBlue), 1));
            // The top threshold 10^maxPow closes the list, which is 1e7 in the example and makes
            // nine values.
            values.Add(Math.Pow(10, maxPow));

            double stepR = (0xFF - 0xFF) / (values.Count - 1.0);
            double stepG = (0xFF - 0x40) / (values.Count - 1.0);
            double stepB = (0x00 - 0x00) / (values.Count - 1.0);
            for (int i = 0; i < values.Count; ++i)
            {
                // name and description of level
                string prefix = "> ";
                // Each level is labelled with the previous threshold in e2 notation, so the level
                // ending at 1.5e3 reads as above 1e3, and the first level reads "> 0".
                string name = (i != 0) ? prefix + values[i - 1].ToString("e2") : prefix + 0;

                // color
                byte R = Convert.ToByte(Math.Max(0xFF, 0x00 - i * stepR));
                // Red stays 255 and blue stays 0 while green falls in equal steps from 255 at the
                // first level to 64 at the last; with nine values each step is 191 / 8.
                byte G = Convert.ToByte(Math.Max(0x40, 0xFF - i * stepG));
                byte B = Convert.ToByte(Math.Max(0x00, 0x00 - i * stepB));

                // create and add level to the collection
                levels.Add(new DataDistributionLevel<double>(i + 2, name, name, string.Empty, Color.FromArgb(R, G, B), values[i]));
            }

            return levels;
        }
    }
}
