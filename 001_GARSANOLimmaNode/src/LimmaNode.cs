/*
 * Computes limma p-values per protein for each configured quantification ratio, in two passes: one
 * on normalised abundances with fold changes, and one on imputed abundances with imputed fold
 * changes. Each pass registers or reuses distribution-map columns. Then, for each ratio with
 * enough samples on both sides, it writes an abundance table and an XML sample map to the scratch
 * directory, runs an embedded R script through REngine and reads the result file back. Results
 * collect in a dictionary keyed by protein id and are written to the proteins in one batched
 * update per pass. OnNodeInitialized must fill QuanRatios before OnParentNodeFinished runs.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Data;
using System.Linq;
using Thermo.Magellan.BL.Data;
using Thermo.Magellan.BL.Processing.Interfaces;
using Thermo.Magellan.EntityDataFramework;
using Thermo.Magellan.EntityDataFramework.ReportFile;
using Thermo.Magellan.EntityDataFramework.Utilities;
using Thermo.Magellan.Processing.Workflows;
using Thermo.Magellan.Processing.Workflows.Enums;
using Thermo.Magellan.Processing.Workflows.Legal;
using Thermo.Magellan.StudyManagement.DataObjects;
using GARSANO.LimmaNode.Constants;
using GARSANO.LimmaNode.Data;
using GARSANO.LimmaNode.Utils;
using GARSANO.LimmaNode.Properties;
using Thermo.PD.EntityDataFramework;
using DataDistributionBox = Thermo.Magellan.EntityDataFramework.DataDistributionBox;
using System.Reflection;
using System.Diagnostics;
using System.Xml.Serialization;

namespace GARSANO.LimmaNode
{
    [ProcessingNode(Guids.LIMMA_NODE,
        DisplayName = "limma",
        Description = "Ritchie, M.E., Phipson, B., Wu, D., Hu, Y., Law, C.W., Shi, W., and Smyth, G.K. (2015). limma powers differential expression analyses for RNA-sequencing and microarray studies. Nucleic Acids Research 43(7), e47.",
        Category = "Quantification",
        WorkflowType = "Consensus", MainVersion = 1, MinorVersion = 15)]
    
    [RequiredAnalysisExtension(typeof(GroupingAndQuantificationAnalysisDefinitionExtension))]
    [ProcessingNodeConstraints(UsageConstraint = UsageConstraint.None)]
    [PublisherInformation(Publisher = "GARSANO")]
    [ProcessingNodeAppearance(
    ImageSmallSource = @"garsano_16.png", ImageLargeSource = @"garsano_32.png")]
    [ConnectionPointDataContract("IncomingNormalisations", "http://thermo.magellan.com/owl/DataTypes/Proteins", DataTypeAttributes = new[] { "http://thermo.magellan.com/owl/DataTypes/Normalised" })]
    public class LimmaNode : ProcessingNode, IReprocessing
    {
        // Numerator and denominator each need at least this many samples. Ratios below it are
        // excluded both in Process and in ProcessLimma.
        private const int MinReplicateCount = 2;

        public bool IsReprocessing { get; set; }

        // Holds the ratios from the workflow's grouping and quantification extension. After
        // OnNodeInitialized it is never null, only empty when nothing is defined.
        public QuanRatio[] QuanRatios { get; set; }

        public override void OnNodeInitialized()
        {
            base.OnNodeInitialized();
            
            // A missing extension and a missing ratio list both fall back to an empty array, so
            // the later Any() calls never see null.
            var analysisExtension = ProcessingServices.CurrentWorkflow.GetWorkflow().AnalysisDefinition.AnalysisDefinitionExtensions.OfType<GroupingAndQuantificationAnalysisDefinitionExtension>().FirstOrDefault();
            QuanRatios = analysisExtension?.QuanRatios?.ToArray() ?? new QuanRatio[0];
            if (!QuanRatios.Any())
            {
                // This only warns; OnParentNodeFinished checks again and returns without
                // computing.
                SendAndLogWarningMessage("No ratios defined.");
            }
        }

        public override void OnParentNodeFinished(IProcessingNode sender, ResultsArguments eventArgs)
        {
            try
            {
                // Logs the node attribute version next to the assembly version, so a run's log
                // shows which build produced it.
                SendAndLogMessage(string.Format("Node v{0}.{1}, Assembly v{2}",
                    ProcessingNodeInfo.MainVersion, ProcessingNodeInfo.MinorVersion,
                    Assembly.GetExecutingAssembly().GetName().Version));

                // With no ratios the node finishes without error and writes no columns.
                if (!QuanRatios.Any())
                {
                    SendAndLogWarningMessage("No ratios defined.");
                    return;
                }

                Process();
            }
            catch (Exception ex)
            {
                // The full exception text is logged, then rethrown, so the workflow still sees the
                // node as failed.
                SendAndLogErrorMessage(ex.ToString());
                throw;
            }
        }

        private void Process()
        {
            // Uses the same filter as ProcessLimma. If no ratio passes, neither pass runs. For
            // example, a ratio with three numerator samples and one denominator sample does not
            // count.
            if (QuanRatios.Where(r => r.Numerator.Samples.Length >= MinReplicateCount && r.Denominator.Samples.Length >= MinReplicateCount).Count() == 0)
            {
                SendAndLogWarningMessage(
                    "Skipping calculation as no valid ratios were found! " +
                    $"Make sure ratio numerator and denominator samples count >= MinReplicateCount({MinReplicateCount})");

                return;
            }

            // The first pass reads normalised areas and fold changes.
            ProcessLimma(
                PropertyGuids.NormalisedArea,
                PropertyGuids.FoldChange,
                PropertyDescriptions.PValueNormalised,
                PropertyDescriptions.MinPValueNormalised,
                PropertyDescriptions.PValueNormalisedAdjusted,
                PropertyDescriptions.SignificanceNormalized);
            // The second pass reads imputed areas. Each pass checks its own inputs, so one pass
            // can be skipped while the other runs.
            ProcessLimma(
                PropertyGuids.ImputedArea,
                PropertyGuids.ImputedFoldChange,
                PropertyDescriptions.PValueImputed,
                PropertyDescriptions.MinPValueImputed,
                PropertyDescriptions.PValueImputedAdjusted,
                PropertyDescriptions.SignificanceImputed);
        }

        private void ProcessLimma(
            string areaGuid, string ratioGuid, 
            PropertyDescription pValueDescription, 
            PropertyDescription minPValueDescription, 
            PropertyDescription pAdjustedDescription, PropertyDescription significanceDescription)
        {
            // Position is the 1-based index among valid ratios only, and it is the box position in
            // every output map. For ratios A/B (valid), C/D (too few samples) and E/F (valid), the
            // positions are 1 and 2 and the names are "A-B" and "E-F". The slash is replaced
            // because Name goes into file names.
            var ratios = QuanRatios
                .Where(r => r.Numerator.Samples.Length >= MinReplicateCount && r.Denominator.Samples.Length >= MinReplicateCount)
                .Select((quanRatio, i) => new
                {
                    Name = quanRatio.RatioName.Replace('/', '-'),
                    QuanRatio = quanRatio,
                    Position = i + 1
                })
                .ToArray();
            
            var reader = EntityDataService.CreateEntityItemReader();            
            // The abundance property is looked up by GUID, and the first match wins.
            var areaProperty =
                EntityDataService.GetProperties<TargetProtein>().FirstOrDefault(p => CompatibilityHelper.HasGuid(p.PropertyDescription, areaGuid));

            // A workflow without these abundances (e.g. no imputation step) skips this pass.
            if (!DataDistributionMapValuesAccessorFactory
                .TryCreate<TargetProtein, double>(
                    EntityDataService,
                    areaProperty,
                    out var areaDataDistributionMapValuesAccessor))
            {
                SendAndLogWarningMessage($"Skipping '{pValueDescription.DisplayName}' as no abundances were found.");
                return;
            }

            // The fold-change property is found the same way, by GUID.
            var ratioProperty =
                EntityDataService.GetProperties<TargetProtein>().FirstOrDefault(p => CompatibilityHelper.HasGuid(p.PropertyDescription, ratioGuid));

            if (!DataDistributionMapValuesAccessorFactory
                .TryCreate<TargetProtein, double>(
                    EntityDataService,
                    ratioProperty,
                    out var ratioDataDistributionMapValuesAccessor))
            {
                SendAndLogWarningMessage($"Skipping '{pValueDescription.DisplayName}' as no fold changes were found.");
                return;
            }

            // Each output map gets its own box array, one box per valid ratio with that ratio's
            // Position and RatioName.
            var boxes = ratios
                .Select(r => new DataDistributionBox(r.Position, r.QuanRatio.RatioName, string.Empty))
                .ToArray();

            var pValueAccessor = CreateDataDistributionMapProperty(
                pValueDescription, boxes, DistributionLevels.CreateDefaultLevels());
            // The output columns are placed 100 grid positions after the abundance column, and the
            // following columns are offset from that one.
            pValueAccessor.PropertyAccessor.GridDisplayOptions.VisiblePosition =
                areaProperty.GridDisplayOptions.VisiblePosition + 100;

            // The minimum p-value is a nullable double, so a protein with no p-value for any ratio
            // keeps null.
            var minPValueAccessor = CreateProperty(minPValueDescription);
            minPValueAccessor.GridDisplayOptions.VisiblePosition =
                pValueAccessor.PropertyAccessor.GridDisplayOptions.VisiblePosition + 1;

            var adjustedBoxes = ratios
                .Select(r => new DataDistributionBox(r.Position, r.QuanRatio.RatioName, string.Empty))
                .ToArray();

            var pAdjustedAccessor = CreateDataDistributionMapProperty(
                pAdjustedDescription, adjustedBoxes, DistributionLevels.CreateAdjustedLevels());
            pAdjustedAccessor.PropertyAccessor.GridDisplayOptions.VisiblePosition =
                pValueAccessor.PropertyAccessor.GridDisplayOptions.VisiblePosition + 1;

            var significanceBoxes = ratios
                .Select(r => new DataDistributionBox(r.Position, r.QuanRatio.RatioName, string.Empty))
                .ToArray();

            var significanceAccessor = CreateDataDistributionMapProperty(
                significanceDescription, significanceBoxes, DistributionLevels.CreateSignificanceLevels());
            significanceAccessor.PropertyAccessor.GridDisplayOptions.VisiblePosition =
                pAdjustedAccessor.PropertyAccessor.GridDisplayOptions.VisiblePosition + 1;

            var tabSepService = new TabSeparatedService(EntityDataService);
            // Maps UniqueSequenceID to a tuple holding the protein, one fresh value per output
            // map, and a running minimum p-value that starts at null. ToDictionary throws if two
            // proteins share a UniqueSequenceID.
            var proteinDictionary = reader
                .ReadAll<TargetProtein>()
                .ToDictionary(
                    p => p.UniqueSequenceID,
                    p => (
                        Protein: p,
                        PValueValue: pValueAccessor.DataDistributionMap.CreateValue(),
                        MinPValue: (double?)null,
                        PAdjustedValue: pAdjustedAccessor.DataDistributionMap.CreateValue(),
                        SignificanceValue: significanceAccessor.DataDistributionMap.CreateValue()));
            // Each ratio is exported, run through R and read back on its own. Its values land at
            // its Position in the output maps.
            foreach (var ratio in ratios)
            {    
                SendAndLogMessage($"Processing ratio '{ratio.QuanRatio.RatioName}'.", true);

                // The input box is found by ratio name in the ratio distribution map. If no box
                // has that name, ratioBox is null and the next statement throws.
                var ratioBox = ratioDataDistributionMapValuesAccessor.DataDistributionMap.Boxes
                    .FirstOrDefault(b => b.Name == ratio.QuanRatio.RatioName);
                // Reads this ratio's fold change per protein from the box at ratioBox.Position.
                var ratioDataDistributionMapPropertyAccessor = new DataDistributionMapPropertyAccessor<TargetProtein, double>(
                    ratioDataDistributionMapValuesAccessor.PropertyAccessor, 
                    ratioDataDistributionMapValuesAccessor.DataDistributionMap,
                    ratioBox.Position);

                // The input table is named after the area property and the ratio, for example
                // "<area>_A-B_source.txt". StreamWriter replaces an existing file.
                var sourceName = Path.Combine(NodeScratchDirectory, $"{areaProperty.Name}_{ratio.Name}_source.txt");
                // Maps each abundance box name to a neutral column name "Sample<Position>". The
                // same map names the table header and, through ExportRatio, tells R which columns
                // are numerator and denominator. It throws on duplicate box names.
                var boxMap = areaDataDistributionMapValuesAccessor.DataDistributionMap.Boxes
                    .ToDictionary(b => b.Name, b => $"Sample{b.Position}");
                var counter = 0;
                using (var streamWriter = new StreamWriter(sourceName))
                {
                    // The header is "accession" followed by one Sample column per abundance box.
                    var headerLine = boxMap.Values.Prepend("accession").ToArray();
                    streamWriter.WriteTabSeparatedLine(headerLine);
                    
                    // This second read of all proteins writes only those with a fold change above
                    // zero for this ratio. A null compares as false, so a null or non-positive
                    // fold change is skipped, while 0.8 is written.
                    foreach (var protein in reader.ReadAll<TargetProtein>())
                    {
                        var ratioValue = ratioDataDistributionMapPropertyAccessor.GetValue(protein);
                        if (ratioValue > 0.0d && ratioValue.HasValue)
                        {
                            // "P" -> "X" due to data problems with the names
                            var values = areaDataDistributionMapValuesAccessor.GetValues(protein).Cast<object>().ToArray();
                            // Each row is the X-prefixed sequence id followed by every abundance
                            // value of the protein.
                            streamWriter.WriteTabSeparatedLine(values.Prepend($"X{protein.UniqueSequenceID}"));
                            counter++;
                        }
                    }
                }

                // The logged count shows how many proteins R receives for this ratio.
                SendAndLogMessage($@"{counter} proteins written to file ""{sourceName}"".");

                // ExportRatio writes the XML that assigns Sample columns to numerator and
                // denominator.
                var settingsName = ExportRatio(ratio.QuanRatio, boxMap);
                var resultName = Path.Combine(NodeScratchDirectory, $"{areaProperty.Name}_{ratio.Name}_result.txt");
                // Non-empty R output is forwarded to the node log. The engine is disposed at the
                // end of each ratio.
                using (REngine rEngine = new REngine(m => { if (!string.IsNullOrEmpty(m)) { SendAndLogMessage(m); } }))
                {
                    // Puts the scratch "lib" folder first on the R library path, sets the working
                    // directory, loads the embedded script, then calls its limma function with the
                    // input, settings and result paths.
                    var libDir = Path.Combine(NodeScratchDirectory, "lib");
                    rEngine.Evaluate($@".libPaths(c('{ToRString(rEngine.ToRPath(libDir))}', .libPaths()))");
                    rEngine.Evaluate($@"setwd('{ToRString(rEngine.ToRPath(NodeScratchDirectory))}')");
                    rEngine.Evaluate(Resources.LimmaScript);
                    // Each path goes through ToRPath and then ToRString, so backslashes and quotes
                    // survive inside the single-quoted R literals.
                    rEngine.Evaluate($@"limma('{ToRString(rEngine.ToRPath(sourceName))}', '{ToRString(rEngine.ToRPath(settingsName))}', '{ToRString(rEngine.ToRPath(resultName))}')");
                }

                // Each result row is read as a LimmaResult. Looking up an ID that is not a
                // dictionary key throws KeyNotFoundException.
                foreach (LimmaResult result in tabSepService.Read(resultName).ToList())
                {
                    var pair = proteinDictionary[result.ID];
                    pValueAccessor.DataDistributionMap.SetValue(pair.PValueValue, ratio.Position, result.PValue);
                    pAdjustedAccessor.DataDistributionMap.SetValue(pair.PAdjustedValue, ratio.Position, result.PValueAdjusted);
                    significanceAccessor.DataDistributionMap.SetValue(pair.SignificanceValue, ratio.Position, result.Significance);
                    if (result.PValue.HasValue)
                    {
                        // Keeps the smallest p-value across ratios. For example, 0.04 for A-B and
                        // then 0.01 for E-F leaves 0.01. A null p-value leaves the minimum
                        // unchanged.
                        pair.MinPValue = pair.MinPValue != null
                            ? Math.Min(pair.MinPValue.Value,
                                result.PValue.Value)
                            : result.PValue;
                    }
                    // The tuple is a value type, so pair is a copy. Without writing it back, the
                    // new MinPValue would be lost.
                    proteinDictionary[result.ID] = pair;
                }
            }

            // The order of the accessors must match the argument order of updater.Add: p-value,
            // adjusted p-value, significance, minimum p-value.
            var updater = new EntityPropertyValues<TargetProtein>(EntityDataService, new PropertyAccessor<TargetProtein>[]
            {
                pValueAccessor.PropertyAccessor,
                pAdjustedAccessor.PropertyAccessor,
                significanceAccessor.PropertyAccessor,
                minPValueAccessor
            });
            // Every protein is added, including those no ratio returned results for; these keep
            // their unset values and a null minimum.
            foreach (var kvp in proteinDictionary)
            {
                updater.Add(kvp.Value.Protein, kvp.Value.PValueValue, kvp.Value.PAdjustedValue, kvp.Value.SignificanceValue, kvp.Value.MinPValue);
            }
            // Writes all output columns for this pass in a single update.
            EntityDataService.UpdateItems(updater);
        }

        // Doubles backslashes first, then escapes single quotes, so the backslash added before a
        // quote is not doubled again. For example, C:\a'b becomes C:\\a\'b. A null path returns
        // null.
        private static string ToRString(string rPath)
        {
            return rPath?.Replace("\\", "\\\\").Replace("'", "\\'");
        }

        /// <summary>
        /// Create a property because the magellan factory is buggy
        /// 1. does not allow null values - chagned to double? value
        /// 2. does not allow property changes
        /// </summary>
        private PropertyAccessor<TargetProtein> CreateProperty(PropertyDescription desc)
        {
            // Reuses any property already registered with the description's GUID. Otherwise it
            // creates a nullable double property and registers it under this node.
            PropertyAccessor<TargetProtein> property = EntityDataService
                .GetProperties<TargetProtein>()
                .FirstOrDefault(p => CompatibilityHelper.HasGuid(p, desc.UniqueId));
            if (property == null)
            {
                property = PropertyAccessorFactory
                    .CreateDynamicPropertyAccessor<TargetProtein, double?>(desc, default(string));
                EntityDataService.RegisterProperty<TargetProtein>(ProcessingNodeID, property);
            }
            return property;
        }

        private DataDistributionMapValuesAccessor<TargetProtein, double> CreateDataDistributionMapProperty(
            PropertyDescription propertyDescription, 
            IEnumerable<DataDistributionBox> boxes, 
            IEnumerable<DataDistributionLevel> levels)
        {
            // Also reuse-or-create. A reused property keeps its existing map, so the boxes and
            // levels passed in are applied only when the property is new.
            PropertyAccessor<TargetProtein> property = EntityDataService
                .GetProperties<TargetProtein>()
                .FirstOrDefault(p => CompatibilityHelper.HasGuid(p, propertyDescription.UniqueId));
            if (property == null)
            {
                property = PropertyAccessorFactory
                    .CreateDynamicPropertyAccessor<TargetProtein, DataDistributionValue>(
                        propertyDescription,
                        default(string));

                // The new map takes the description's DataPurpose as its unique id.
                var dataDistributionMap = new DataDistributionMap<double>(
                    propertyDescription.DisplayName, 
                    name: propertyDescription.DisplayName, 
                    symbol: propertyDescription.DisplayName, 
                    description: propertyDescription.Description,
                    uniqueId: propertyDescription.DataPurpose);

                // Boxes and levels are set before the map is added to the report file.
                // SpecialValueTypeId then links the property to the map.
                dataDistributionMap.SetBoxes(boxes);
                dataDistributionMap.SetLevels(levels);
                EntityDataService.ReportFile.AddDataDistributionMaps(dataDistributionMap);
                property.SpecialValueTypeName = "DataDistribution";
                property.SpecialValueTypeId = dataDistributionMap.Id;
                // The column is 80 units wide per box, so three ratios give a width of 240.
                property.GridDisplayOptions = new GridDisplayOptions()
                {
                    GridCellControlGuid = "E1DBCC89-5060-4AD2-A957-411E42F891BB",
                    DataVisibility = GridVisibility.VisibleAndSelected,
                    ColumnWidth = dataDistributionMap.Boxes.Length * 80,
                    TextHAlign = GridCellHAlign.GeneralAlign
                };
                property.PlottingOptions = new PlottingOptions
                {
                    PlotType = PlotType.DynamicBoxPlot,
                };

                EntityDataService.RegisterProperty<TargetProtein>(ProcessingNodeID, property);
            }

            // A new values accessor wraps the property, whether it was new or reused.
            return new DataDistributionMapValuesAccessor<TargetProtein, double>(EntityDataService, property);
        }

        private string ExportRatio(QuanRatio quanRatio, Dictionary<string, string> boxMap)
        {
            // Numerators and Denominators hold the Sample column names from boxMap, not the
            // original sample names.
            var ratio = new Ratio()
            {
                Key = quanRatio.RatioName,
                Name = "Ratio_" + quanRatio.RatioName,
                Numerators = GetSampleNames(quanRatio.Numerator, boxMap).ToList(),
                Denominators = GetSampleNames(quanRatio.Denominator, boxMap).ToList()
            };
            // The file is named after both group names, for example "Treated-Control.txt".
            // File.CreateText replaces an existing file of that name.
            var name = Path.Combine(NodeScratchDirectory, quanRatio.Numerator.SampleGroupName + "-" + quanRatio.Denominator.SampleGroupName + ".txt");
            var ratioContainer = new RatioMap()
            {
                Ratios = new List<Ratio>() { ratio }
            };
            using (var streamWriter = File.CreateText(name))
            {
                // The single-ratio RatioMap is written as XML for the R script to read as its
                // settings.
                var serializer = new XmlSerializer(typeof(RatioMap));
                serializer.Serialize(streamWriter, ratioContainer);
            }
            return name;
        }

        private IEnumerable<string> GetSampleNames(SampleGroup sampleGroup, Dictionary<string, string> boxMap)
        {
            foreach (var sampleInfo in sampleGroup.Samples)
            {
                // A sample is matched first by SampleName, then by StudyVariablesBasedSampleName.
                // A sample matching neither is left out, so R may get fewer columns than the group
                // has samples.
                if (boxMap.TryGetValue(sampleInfo.SampleName, out var box) || 
                    boxMap.TryGetValue(sampleInfo.StudyVariablesBasedSampleName, out box))
                {
                    yield return box;
                }
            }
        }
    }
}
