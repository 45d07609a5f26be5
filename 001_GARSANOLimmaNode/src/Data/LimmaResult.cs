/*
 * Immutable result for one row read back from a result file: an identifier plus three nullable
 * numbers, where null marks a field that did not parse.
 */
namespace GARSANO.LimmaNode.Data
{
    public class LimmaResult
    {
        public long ID { get; }

        public double? PValue { get; }

        public double? PValueAdjusted { get; }

        public double? Significance { get; }

        public LimmaResult(long id, double? pValue, double? pValueAdjusted, double? significance)
        {
            ID = id;
            PValue = pValue;
            PValueAdjusted = pValueAdjusted;
            Significance = significance;
        }
    }
}
