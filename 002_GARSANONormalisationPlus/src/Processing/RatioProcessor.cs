/*
 * Computes per-entity ratio columns from a source distribution column. For each configured ratio
 * it finds the numerator and denominator sample boxes, combines their values per entity with an
 * aggregator, and writes one value per ratio into a new distribution column. Process runs the
 * sequence: fold change first, then log2 and maximum absolute log2 columns derived from it, then
 * mean intensity. When an imputed column is given, it also builds the imputed counterparts and the
 * imputed fraction. The factory supplies entities, columns and transforms, and each ratio column
 * is written to the service in one batch.
 */
using GARSANO.NormalisationPlus.Constants;
using GARSANO.NormalisationPlus.Model;
using GARSANO.NormalisationPlus.Utils;
using MathNet.Numerics.Statistics;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using Thermo.Magellan.EntityDataFramework;
using Thermo.Magellan.EntityDataFramework.ReportFile;
using Thermo.Magellan.EntityDataFramework.Utilities;
using Thermo.Magellan.StudyManagement.DataObjects;

namespace GARSANO.NormalisationPlus.Processing
{
    public class RatioProcessor<TEntity> where TEntity : DynamicEntity
    {
        private readonly ColumnContextFactory<TEntity> factory;
        private readonly QuanRatio[] ratios;
        /// <summary>
        /// A ratio gets a value only when its numerator or its denominator side has more than this
        /// fraction of positive values.
        /// </summary>
        private readonly double filterFraction;
        /// <summary>
        /// Selects the entities whose values are computed in filtered columns; when no predicate is
        /// given, every entity is accepted.
        /// </summary>
        private readonly Func<TEntity, bool> entityFilter;

        public RatioProcessor(ColumnContextFactory<TEntity> factory, IEnumerable<QuanRatio> ratios, double filterFraction, Func<TEntity, bool> entityFilter = null)
        {
            this.factory = factory;
            this.ratios = ratios.ToArray();
            this.filterFraction = filterFraction;
            this.entityFilter = entityFilter ?? ((e) => true);
        }

        public void Process(ColumnContext<TEntity> normalisedContext, ColumnContext<TEntity> imputedContext = null)
        {
            // If no ratio resolves to boxes in the normalised column, this returns null and no
            // column at all is written.
            var normaliseRatioProperty = CreateRatio(PropertyDescriptions.FoldChange
                , normalisedContext, GetFoldChange, true, null);

            if (normaliseRatioProperty != null)
            {
                // The log2 transform covers only filtered entities, matching the filtered fold
                // change column.
                var entities = factory.GetEntities(entityFilter).ToArray();

                var logged = factory.Transform(PropertyDescriptions.FoldChangeLog,
                                normaliseRatioProperty, entities, GetLog2);

                factory.Transform(PropertyDescriptions.MaxAbsLog2FoldChange, logged, null, GetMaxAbs);

                if (imputedContext != null)
                {
                    // The fraction check here reads the normalised column rather than the imputed
                    // one, and the entity filter is not applied.
                    var imputedFoldChangeRatioProperty = CreateRatio(PropertyDescriptions.FoldChangeImputed, imputedContext,
                        GetFoldChange, false, normalisedContext);

                    // Imputed columns are computed for every entity, so no filter is passed.
                    var allEntities = factory.GetEntities(null).ToArray();

                    var imputedLogged =
                    factory.Transform(PropertyDescriptions.FoldChangeImputedLog,
                        imputedFoldChangeRatioProperty, allEntities, GetLog2);

                    factory.Transform(PropertyDescriptions.MaxAbsLog2FoldChangeImputed,
                        imputedLogged, null, GetMaxAbs);
                }

                CreateRatio(PropertyDescriptions.MeanIntensity, normalisedContext, GetMeanIntensity,
                    true, null);

                if (imputedContext != null)
                {
                    CreateRatio(PropertyDescriptions.MeanIntensityImputed, imputedContext, GetMeanIntensity,
                    false, normalisedContext);
                    // This reads the normalised column, so each value is the share of non-positive
                    // values among that ratio's boxes.
                    CreateRatio(PropertyDescriptions.ImputedFractionsCount, normalisedContext, GetImputedFraction,
                        false, null);
                }
            }
        }

        private DataDistributionMap<double> GetRatioMap(PropertyDescription propertyDescription, IEnumerable<RatioContext<TEntity>> ratios)
        {
            // The display name fills the first three arguments. The boxes are the target boxes,
            // one per resolved ratio, and every ratio column shares the same colour levels.
            var map = new DataDistributionMap<double>(
                propertyDescription.DisplayName,
                propertyDescription.DisplayName,
                propertyDescription.DisplayName,
                propertyDescription.Description, propertyDescription.DataPurpose);

            map.SetBoxes(ratios.Select(r => r.TargetBox));
            map.SetLevels(CreateFoldChangeLevels(), "level");

            return map;
        }

        private ColumnContext<TEntity> CreateRatio(PropertyDescription propertyDescription, ColumnContext<TEntity> sourceContext,
            RatioAggregator generator, bool isFiltered, ColumnContext<TEntity> fractionContext)
        {
            // Materialised so the box lookups run once and both the map callback and the loop
            // reuse the same list.
            var ratios = CreateRatioContexts(sourceContext).ToArray();

            if (!ratios.Any())
            {
                return null;
            }

            var valueAccessor = new DataDistributionMapValuesAccessor<TEntity, double>(
                factory.Service,
                sourceContext.Property);

            // With a fraction context, the check reads that column's values; without one, it reads
            // the source column's own values.
            var fractionAccessor = new DataDistributionMapValuesAccessor<TEntity, double>(
                factory.Service,
                fractionContext?.Property ?? sourceContext.Property);

            var targetContext = factory.GetOrCreateColumnContext(propertyDescription,
                () => GetRatioMap(propertyDescription, ratios));

            var batch = new EntityPropertyValues<TEntity>(factory.Service, new[] { targetContext.Property });

            foreach (var entity in factory.GetEntities(null))
            {
                var valueMap = valueAccessor.GetValueDictionary(entity);
                var fractionMap = fractionAccessor.GetValueDictionary(entity);

                var targetValue = targetContext.Map.CreateValue();

                // Every entity gets a target value, so filtered-out entities are still written,
                // with all their ratios left unset.
                batch.Add(entity, targetValue);

                if (isFiltered && !entityFilter(entity))
                {
                    continue;
                }

                foreach (var ratio in ratios)
                {
                    // A ratio that fails the fraction check leaves this entity's value for it
                    // unset.
                    if (CheckFractions(ratio, fractionMap))
                    {
                        GetValues(ratio, valueMap, out var numerators, out var denominators);
                        var foldChange = generator(numerators, denominators);
                        targetContext.Map.SetValue(targetValue, ratio.TargetBox.Position, foldChange);
                    }
                }
            }

            // All entity values are written in one update after the loop.
            factory.Service.UpdateItems(batch);

            return targetContext;
        }

        private void GetValues(RatioContext<TEntity> ratioContext, Dictionary<int, double?> valueMap, out double?[] numerators, out double?[] denominators)
        {
            numerators = GetValues(valueMap, ratioContext.NumeratorBoxes).ToArray();
            denominators = GetValues(valueMap, ratioContext.DenominatorBoxes).ToArray();
        }

        private IEnumerable<double?> GetValues(Dictionary<int, double?> valueMap, IEnumerable<DataDistributionBox> boxes)
        {
            double? value = null;

            // Boxes absent from the dictionary are skipped, while boxes present with a null value
            // yield null. The shared local works because each element's where and select run in
            // turn.
            return from box in boxes
                   where valueMap.TryGetValue(box.Position, out value)
                   select value;
        }

        private bool CheckFractions(RatioContext<TEntity> ratio, Dictionary<int, double?> valueMap)
        {
            GetValues(ratio, valueMap, out var numerators, out var denominators);
            // Either side passing is enough: with filterFraction 0.5 and numerators [5, 0, 3] (2/3
            // positive), the ratio passes whatever the denominators are.
            return GetFraction(numerators) > filterFraction || GetFraction(denominators) > filterFraction;
        }

        private double GetFraction(IEnumerable<double?> values)
        {
            if (!values.Any())
            {
                return 0;
            }

            // Nulls and zeros count in the total but not as positive, so [5, null, 0, 3] gives 2/4
            // = 0.5.
            return (double)values.Count(v => v > 0) / values.Count();
        }

        private IEnumerable<DataDistributionBox> GetBoxes(DataDistributionMap map, SampleGroup sampleGroup)
        {
            // Boxes are matched by exact sample name, then by the study-variable-based sample
            // name, then by a box name in brackets inside the sample name. If none match, a single
            // box named like the sample group is used.
            var boxes = sampleGroup.Samples.Join(map.Boxes, s => s.SampleName, b => b.Name, (s, b) => b);

            if (!boxes.Any())
            {
                boxes = sampleGroup.Samples.Join(map.Boxes, s => s.StudyVariablesBasedSampleName, b => b.Name, (s, b) => b);
            }

            if (!boxes.Any())
            {
                // Only the first bracketed match per sample is taken.
                boxes = (from sample in sampleGroup.Samples
                         select new { sample, box = map.Boxes.FirstOrDefault(b => sample.SampleName.Contains("[" + b.Name + "]")) })
                        .Where(b => b.box != null)
                        .Select(b => b.box);
            }

            if (boxes.Any())
            {
                foreach (var box in boxes)
                {
                    yield return box;
                }
                yield break;
            }

            var resultBox = map.Boxes.FirstOrDefault(b => b.Name == sampleGroup.SampleGroupName);
            if (resultBox != null)
            {
                yield return resultBox;
            }
        }

        private IEnumerable<RatioContext<TEntity>> CreateRatioContexts(ColumnContext<TEntity> columnContext)
        {
            // Target positions count from 1 over resolved ratios only, so a skipped ratio leaves
            // no gap.
            int position = 1;

            foreach (var ratio in ratios)
            {
                var numerators = GetBoxes(columnContext.Map, ratio.Numerator);
                var denominators = GetBoxes(columnContext.Map, ratio.Denominator);

                // A ratio with no box on either side is left out of the column.
                if (numerators.Any() && denominators.Any())
                {
                    yield return new RatioContext<TEntity>(ratio, numerators, denominators, new DataDistributionBox(position++, ratio.RatioName, string.Empty));
                }
            }
        }
        private double GetLogarithmicMean(IEnumerable<double?> values)
        {
            // Nulls and non-positive values are dropped. With none left, the mean is NaN, which
            // the callers turn into null.
            return Statistics.Mean(values.Where(v => v > 0).Select(v => Math.Log(v.Value)));
        }
        
        private double? GetFoldChange(IEnumerable<double?> numerators, IEnumerable<double?> denominators)
        {
            var meanNum = GetLogarithmicMean(numerators);
            var meanDen = GetLogarithmicMean(denominators);

            // The difference of log means gives the ratio of geometric means: numerators [2, 8]
            // (geometric mean 4) over denominators [2] gives 2.
            var foldChange = Math.Exp(meanNum - meanDen);

            if (double.IsNaN(foldChange))
            {
                return null;
            }

            return foldChange;
        }

        private double? GetLog2(double? value, DataDistributionBox box)
        {
            if (!value.HasValue)
            {
                return null;
            }
            // A fold change of 0.25 becomes -2.
            return Math.Log(value.Value, 2);
        }

        private double? GetMaxAbs(IEnumerable<double?> values)
        {
            // Takes the largest magnitude across one entity's ratios, ignoring nulls: [-3, 1.5,
            // null] gives 3, and all null gives null.
            var range = values.Where(x => x.HasValue).Select(x => Math.Abs(x.Value));

            if (!range.Any())
            {
                return null;
            }

            return range.Max();
        }

        /// <summary>
        /// <a href="https://www.ncbi.nlm.nih.gov/pmc/articles/PMC2922709/">NCBI: Intensity-based statistical scoring of peptide and protein quantifications</a>
        /// </summary>
        private double? GetMeanIntensity(IEnumerable<double?> numerators, IEnumerable<double?> denominators)
        {
            // Averages the two sides' log means, which is the geometric mean of the two group
            // geometric means, then converts it to log10. For example, group means 100 and 10000
            // give 1000, reported as 3. An empty side makes the result NaN, which is returned as
            // null.
            var intensity = Statistics.Mean(new[] { GetLogarithmicMean(numerators), GetLogarithmicMean(denominators) });
            if (double.IsNaN(intensity))
            {
                return null;
            }
            return Math.Log10(Math.Exp(intensity));
        }

        private double? GetImputedFraction(IEnumerable<double?> numerators, IEnumerable<double?> denominators)
        {
            var values = numerators.Concat(denominators);
            // For example, 3 positive values out of 4 give 0.25. This runs only after the fraction
            // check passed on the same column, so at least one side has values.
            return 1d - (double)values.Count(v => v > 0) / values.Count();
        }

        private static IEnumerable<DataDistributionLevel<double>> CreateFoldChangeLevels()
        {
            int position = 1;

            // Each level holds the values up to its bound and is labelled "<=" with it; the shared
            // counter numbers levels from 1 in the order yielded.
            DataDistributionLevel<double> CreateLevel(double maxValue, Color color) => new DataDistributionLevel<double>(position++, $"<={maxValue}", string.Empty, string.Empty, color, maxValue);

            // Bounds step by 2 from -10 to 10, and 1e99 catches everything above 10. Negative
            // levels are blue and positive levels red, deeper further from zero. The band from -2
            // to 2 is transparent because AliceBlue is given alpha 0.
            yield return CreateLevel(-10, Color.FromArgb(72, 72, 255));
            yield return CreateLevel(-8, Color.FromArgb(109, 109, 255));
            yield return CreateLevel(-6, Color.FromArgb(145, 145, 255));
            yield return CreateLevel(-4, Color.FromArgb(182, 182, 255));
            yield return CreateLevel(-2, Color.FromArgb(218, 218, 255));
            yield return CreateLevel(2, Color.FromArgb(0, Color.AliceBlue));
            yield return CreateLevel(4, Color.FromArgb(255, 218, 218));
            yield return CreateLevel(6, Color.FromArgb(255, 182, 182));
            yield return CreateLevel(8, Color.FromArgb(255, 145, 145));
            yield return CreateLevel(10, Color.FromArgb(255, 109, 109));
            yield return CreateLevel(1e99, Color.FromArgb(255, 72, 72));
        }
    }
}
