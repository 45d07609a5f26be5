/*
 * Builds a new distribution column from a source column, replacing each non-positive or empty box
 * value with a per-box fallback. The fallback rule, either a minimum or a 5th percentile, is
 * picked by name in the constructor and stored as the aggregator. Impute first reads the proteins
 * that pass the value-assignment filter. From those that also pass the imputation filter, it
 * computes one fallback per box position. It then hands the factory's row-aware Transform a
 * selector that looks those fallbacks up per box.
 */
using Thermo.Magellan.BL.Data;
using Thermo.Magellan.EntityDataFramework;
using Thermo.Magellan.EntityDataFramework.ReportFile;
using Thermo.Magellan.Proteomics;
using Thermo.PD.EntityDataFramework;
using GARSANO.NormalisationPlus.Constants;
using GARSANO.NormalisationPlus.Filters;
using GARSANO.NormalisationPlus.Model;
using GARSANO.NormalisationPlus.Utils;
using MathNet.Numerics.Statistics;
using System.Collections.Generic;
using System.Linq;

namespace GARSANO.NormalisationPlus.Processing
{
    public class Imputator
    {
        readonly ColumnContextFactory<TargetProtein> factory;
        readonly ProteinFilter proteinFilter;
        readonly ColumnAggregator aggregator;

        /// <summary>
        /// Only "min" and "5 percentile" set the aggregator; any other name leaves it null, and
        /// Impute then returns null instead of a column.
        /// </summary>
        public Imputator(ColumnContextFactory<TargetProtein> factory, ProteinFilter proteinFilter, string methodName)
        {
            this.factory = factory;
            this.proteinFilter = proteinFilter;
            switch (methodName)
            {
                case "min":
                    // DefaultIfEmpty turns an empty sequence into a single 0, so a box with no
                    // positive values gets 0 instead of throwing.
                    aggregator = values => values.DefaultIfEmpty().Min();
                    break;
                case "5 percentile":
                    // With R7, the positive values 2, 4, 9 give h = (3-1)*0.05 = 0.1 past the
                    // first value, so the result is 2 + 0.1*(4-2) = 2.2.
                    aggregator = values => values.DefaultIfEmpty().QuantileCustom(0.05, QuantileDefinition.R7);
                    break;
            }
        }

        public ColumnContext<TargetProtein> Impute(ColumnContext<TargetProtein> sourceContext)
        {
            if (aggregator == null)
            {
                return null;
            }

            PropertyDescription propertyDescription = PropertyDescriptions.CreateImputedAreas<TargetProtein>(sourceContext);
            // ToArray reads the entities once, so the imputation map and the transform work on the
            // same protein set.
            IEnumerable<TargetProtein> proteins = factory.GetEntities().Where(proteinFilter.ConsiderForValueAssignment).ToArray();
            Dictionary<int, double> imputationMap = CreateImputationMap(sourceContext, proteins.Where(proteinFilter.ConsiderForImputation));
            return factory.Transform(propertyDescription, sourceContext, proteins,
                (row, value, box) =>
                {
                    // A row with no positive value in any box is left unchanged.
                    if (!row.Values.Any(x => x > 0))
                    {
                        return value;
                    }

                    // Null and non-positive values take the box's fallback; the map holds every
                    // source box position, so the lookup finds a key.
                    return value > 0 ? value : imputationMap[box.Position];
                });
        }

        Dictionary<int, double> CreateImputationMap(ColumnContext<TargetProtein> context, IEnumerable<TargetProtein> proteins)
        {
            return context.Map.Boxes
                .ToDictionary(
                    box => box.Position,
                    box =>
                    {
                        // Only positive values of this box position count toward the fallback.
                        var accessor = new DataDistributionMapPropertyAccessor<TargetProtein, double>(context.Property, context.Map, box.Position);

                        var values = proteins
                            .Select(protein => new { protein, value = accessor.GetValue(protein) })
                            .Where(b => b.value > 0)
                            .Select(b => b.value.Value);

                        return aggregator(values);
                    });
        }
    }
}
