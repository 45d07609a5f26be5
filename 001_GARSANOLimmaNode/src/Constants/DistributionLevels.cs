/*
 * Builds three colour-banded level sets for the report's data distributions. Each call returns a
 * new two-element array. The three sets differ only in level 1's bound and in the colour given to
 * level 2.
 */
using System.Drawing;
using Thermo.Magellan.EntityDataFramework.ReportFile;


namespace GARSANO.LimmaNode.Constants
{
    public static class DistributionLevels
    {
        private static readonly Color color1 = Color.FromArgb(50, 159, 91);
        private static readonly Color color2 = Color.FromArgb(79, 255, 150);
        /// <summary>
        /// Transparent leaves level 2 uncoloured in the default and adjusted sets.
        /// </summary>
        private static readonly Color color3 = Color.Transparent;

        /// <summary>
        /// Level 1 has a bound of 1e-7. Level 2's bound is double.MaxValue, so no finite value lies
        /// past it.
        /// </summary>
        public static DataDistributionLevel[] CreateDefaultLevels()
        {
            return new[]
            {
                new DataDistributionLevel<double>(1, "level1", string.Empty, string.Empty, color1, 1e-7),
                new DataDistributionLevel<double>(2, "level2", string.Empty, string.Empty, color3, double.MaxValue)
            };
        }

        public static DataDistributionLevel[] CreateAdjustedLevels()
        {
            return new[]
            {
                new DataDistributionLevel<double>(1, "level1", string.Empty, string.Empty, color1, 1e-4),
                new DataDistributionLevel<double>(2, "level2", string.Empty, string.Empty, color3, double.MaxValue)
            };
        }

        /// <summary>
        /// Unlike the other two sets, this one colours level 2 with the light green instead of
        /// leaving it transparent.
        /// </summary>
        public static DataDistributionLevel[] CreateSignificanceLevels()
        {
            return new[]
            {
                new DataDistributionLevel<double>(1, "level1", string.Empty, string.Empty, color1, 2.5),
                new DataDistributionLevel<double>(2, "level2", string.Empty, string.Empty, color2, double.MaxValue)
            };
        }
    }
}
