using System.Collections.Generic;

namespace GARSANO.NormalisationPlus.Processing
{
    /// <summary>
    /// Collapses one column's values into a single number.
    /// </summary>
    public delegate double ColumnAggregator(IEnumerable<double> values);

    /// <summary>
    /// Combines matched numerator and denominator values into one ratio, or null when none results.
    /// </summary>
    public delegate double? RatioAggregator(IEnumerable<double?> numerators, IEnumerable<double?> denominators);
}
