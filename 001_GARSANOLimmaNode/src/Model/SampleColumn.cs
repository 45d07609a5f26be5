/*
 * Pairs a sample name with its distribution box and holds no behaviour.
 */
using Thermo.Magellan.EntityDataFramework;

namespace GARSANO.LimmaNode.Model
{
    internal class SampleColumn
    {
        public string Name { get; set; }

        public DataDistributionBox Box { get; set; }
    }
}
