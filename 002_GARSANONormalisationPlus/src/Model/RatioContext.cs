/*
 * Holds one quantification ratio with the distribution boxes found for its numerator and
 * denominator sample groups, plus the box its computed value is written to.
 */
using Thermo.Magellan.EntityDataFramework;
using Thermo.Magellan.StudyManagement.DataObjects;

namespace GARSANO.NormalisationPlus.Model
{
    using System.Collections.Generic;
    using System.Linq;

    public class RatioContext<TEntity> where TEntity : class, IDynamicEntity
    {
        public RatioContext(QuanRatio ratio,
            IEnumerable<DataDistributionBox> numeratorBoxes, 
            IEnumerable<DataDistributionBox> denominatorBoxes, 
            DataDistributionBox targetBox)
        {
            this.Ratio = ratio;
            // The box sequences are copied into arrays here, so lazily built box queries run only
            // once.
            this.NumeratorBoxes = numeratorBoxes.ToArray();
            this.DenominatorBoxes = denominatorBoxes.ToArray();
            this.TargetBox = targetBox;
        }

        public QuanRatio Ratio { get; }
        public DataDistributionBox[] NumeratorBoxes { get; }
        public DataDistributionBox[] DenominatorBoxes { get; }
        public DataDistributionBox TargetBox { get; }
    }
}
