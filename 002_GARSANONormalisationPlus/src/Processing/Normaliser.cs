/*
 * Rescales each box (column) of a protein abundance column so that boxes become comparable. The
 * constructor picks a per-box aggregation from the method name. Normalise computes one factor per
 * box from the proteins chosen for normalisation. It then multiplies the values of the proteins
 * chosen for value assignment by that box's factor, giving a new normalised column.
 */
using GARSANO.NormalisationPlus.Constants;
using GARSANO.NormalisationPlus.Filters;
using GARSANO.NormalisationPlus.Model;
using GARSANO.NormalisationPlus.Utils;
using MathNet.Numerics.Statistics;
using System;
using System.Collections.Generic;
using System.Linq;
using Thermo.Magellan.BL.Processing.Interfaces;
using Thermo.Magellan.EntityDataFramework;
using Thermo.Magellan.StudyManagement.DataObjects;
using Thermo.PD.EntityDataFramework;

namespace GARSANO.NormalisationPlus.Processing
{
    public class Normaliser
    {
        private readonly ColumnContextFactory<TargetProtein> factory;
        /// <summary>
        /// Turns one box's positive values into a single number; the constructor sets it from
        /// methodName, and an unknown name gives 1.0 for every box.
        /// </summary>
        private readonly ColumnAggregator aggregator;

        private readonly ProteinFilter proteinFilter;
        private readonly BoxFilter boxFilter;
        private readonly StudyDefinition studyDefinition;        
        private readonly GroupingAndQuantificationAnalysisDefinitionExtension groupingAndQuantificationAnalysisDefinitionExtension;
        private readonly string methodName;

        public Normaliser(ProcessingServices processingServices, ColumnContextFactory<TargetProtein> factory, string methodName, ProteinFilter proteinFilter, BoxFilter boxFilter)
        {
            this.factory = factory;
            this.proteinFilter = proteinFilter;
            this.boxFilter = boxFilter;

            studyDefinition = processingServices.CurrentWorkflow.GetWorkflow().AnalysisDefinition.StudyDefinition;

            this.groupingAndQuantificationAnalysisDefinitionExtension = processingServices.CurrentWorkflow.GetWorkflow().AnalysisDefinition.AnalysisDefinitionExtensions
                .OfType<GroupingAndQuantificationAnalysisDefinitionExtension>().FirstOrDefault();            

            this.methodName = methodName;

            switch (methodName)
            {
                case "sum": this.aggregator = new ColumnAggregator(values => values.Sum()); break;
                case "bait per condition": this.aggregator = new ColumnAggregator(values => values.Sum()); break;
                // DefaultIfEmpty feeds a single 0 when a box has no positive values, so that box's
                // level becomes 0.
                case "median intensity": this.aggregator = new ColumnAggregator(values => values.DefaultIfEmpty().Median()); break;
                default: this.aggregator = new ColumnAggregator(values => 1.0); break;
            }
        }

        /// <summary>
        /// Two protein filters apply here: the wider set gets normalised values, and only its
        /// ConsiderForNormalisation subset drives the factors.
        /// </summary>
        public ColumnContext<TargetProtein> Normalise(ColumnContext<TargetProtein> sourceContext)
        {
            var normalisedColumnProperty = PropertyDescriptions.CreateNormalisedAreas<TargetProtein>(sourceContext);

            var proteins = factory.GetEntities().Where(proteinFilter.ConsiderForValueAssignment).ToArray();

            var normalisationMap = CreateNormalisationMap(sourceContext, proteins.Where(proteinFilter.ConsiderForNormalisation));
            

            // A box position with no entry in the map gets null instead of a scaled value.
            return factory.Transform(normalisedColumnProperty, sourceContext, proteins, (value, box) => normalisationMap.TryGetValue(box.Position, out var normalisation) ? (value * normalisation) : null);
        }

        /// <summary>
        /// Maps box position to multiplier: the median of all positive box levels divided by the
        /// box's own level. Example with levels 100, 200 and 400: the median is 200, so the factors
        /// are 2.0, 1.0 and 0.5.
        /// </summary>
        private Dictionary<int, double> CreateNormalisationMap(ColumnContext<TargetProtein> context, IEnumerable<TargetProtein> proteins)
        {
            var map = new Dictionary<int, double>();
            var medians = context.Map.Boxes.Where(boxFilter.IsMatch).ToDictionary(box => box.Position, box => GetNormalisationFactor(context, proteins, box));

            // Only "bait per condition" needs each box's condition; for other methods this stays
            // null and is never read.
            var conditions = methodName == "bait per condition" ? context.Map.Boxes.Where(boxFilter.IsMatch).ToDictionary(b => b.Position, b => GetCondition(b)) : null;

            // Zero levels are left out of the median so that boxes without data do not pull it
            // down.
            var median = medians.Values.Where(v => v > 0).Median();
            
            foreach (var box in context.Map.Boxes)
            {
                var factor = 1.0;

                if (methodName == "bait per condition" && conditions.TryGetValue(box.Position, out var condition))
                {
                    var keys = conditions.Where(x => x.Value == condition).Select(x => x.Key).ToHashSet();
                    // Uses the geometric mean of the levels of all boxes sharing the condition.
                    // Two boxes at 100 and 200 give exp((ln 100 + ln 200) / 2) ≈ 141.4, so with a
                    // median of 200 both get ≈ 1.414. A zero level makes the log negative infinity
                    // and the mean 0.
                    factor = Math.Exp(medians.Where(x => keys.Contains(x.Key)).Select(x => Math.Log(x.Value)).Average());                   
                }
                else if (!medians.TryGetValue(box.Position, out factor))
                {
                    // A box that the box filter leaves out keeps its values.
                    map[box.Position] = 1.0;
                    continue;
                }
                
                // A zero level is stored as 0 rather than divided into the median.
                map[box.Position] = factor == 0 ? factor : median / factor;
            }
            return map;
        }

        /// <summary>
        /// Reads the condition from the study definition, matching the sample by the box name.
        /// </summary>
        private string GetCondition(DataDistributionBox box)
        {
            var studyVariables = groupingAndQuantificationAnalysisDefinitionExtension.StudyVariablesForGrouping.ToArray();

            // Exactly one grouping study variable is needed; zero also throws.
            if (studyVariables.Length != 1)
            {
                throw new Exception("More than one study variable for grouping is selected. This is not supported.");
            }                       
            
            switch (studyVariables[0].Kind)
            {
                case StudyVariableKind.Isobaric:
                    // Single throws unless the sample has exactly one value for that study
                    // variable; First throws if no sample has the box's name.
                    return studyDefinition.Samples.First(s => s.Name == box.Name).FactorValues.Where(x => x.Factor.Name == studyVariables[0].Name).Single().OptionValue.ValueString;                    
                case StudyVariableKind.Sample:
                    return studyDefinition.Samples.First(s => s.Name == box.Name).SampleType.ToString();
                default: throw new Exception($"Unsupported StudyVariableKind [{studyVariables[0].Kind}].");
            }
        }

        private double GetNormalisationFactor(ColumnContext<TargetProtein> context, IEnumerable<TargetProtein> proteins, DataDistributionBox box)
        {            
            var accessor = new DataDistributionMapPropertyAccessor<TargetProtein, double>(context.Property, context.Map, box.Position);
            // Values that are null or not above zero are dropped before aggregation.
            var values = proteins.Select(protein => new { protein, value = accessor.GetValue(protein) }).Where(b => b.value > 0).Select(b => b.value.Value);
            
            return aggregator.Invoke(values);
        }
    }
}
