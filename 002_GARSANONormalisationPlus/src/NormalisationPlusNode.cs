using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using GARSANO.NormalisationPlus.Constants;
using GARSANO.NormalisationPlus.Filters;
using GARSANO.NormalisationPlus.Model;
using GARSANO.NormalisationPlus.Processing;
using GARSANO.NormalisationPlus.Utils;
using Thermo.Magellan.BL.Data;
using Thermo.Magellan.BL.Processing;
using Thermo.Magellan.BL.Processing.Interfaces;
using Thermo.Magellan.EntityDataFramework;
using Thermo.Magellan.Processing.Parameters;
using Thermo.Magellan.Processing.Parameters.Attributes;
using Thermo.Magellan.Processing.Workflows;
using Thermo.Magellan.Processing.Workflows.Enums;
using Thermo.Magellan.Processing.Workflows.Legal;
using Thermo.Magellan.Proteomics;
using Thermo.Magellan.StudyManagement.DataObjects;
using Thermo.PD.EntityDataFramework;

namespace GARSANO.NormalisationPlus
{
    /// <summary>
    /// This node normalises protein abundances, imputes missing values and calculates ratios.
    /// </summary>
    [ProcessingNode("A7786B88-DFD2-41A9-B76A-E9C5D34F51A8", DisplayName = "ExampleLab-NormalisationPlus", Description = "", 
    Category = "Quantification", WorkflowType = "Consensus", 
    MainVersion = 1, MinorVersion = 19)]
    [RequiredAnalysisExtension(typeof(GroupingAndQuantificationAnalysisDefinitionExtension))]
    [ProcessingNodeConstraints(UsageConstraint = UsageConstraint.Everywhere)]
    [PublisherInformation(Publisher = "ExampleLab")]
    [ProcessingNodeAppearance(ImageSmallSource = "garsano_16.png", ImageLargeSource = "garsano_32.png")]
    [ConnectionPointDataContract("IncomingQuantifications", "http://thermo.magellan.com/owl/DataTypes/Psms", DataTypeAttributes = new[] { "http://thermo.magellan.com/owl/DataTypes/Quantified" })]
    [ConnectionPointDataContract("IncomingQuantifications", "http://thermo.magellan.com/owl/DataTypes/PeptideGroups", DataTypeAttributes = new[] { "http://thermo.magellan.com/owl/DataTypes/Quantified" })]
    [ConnectionPointDataContract("IncomingQuantifications", "http://thermo.magellan.com/owl/DataTypes/ProteinGroups", DataTypeAttributes = new[] { "http://thermo.magellan.com/owl/DataTypes/Quantified" })]
    [ConnectionPointDataContract("IncomingValidations", "http://thermo.magellan.com/owl/DataTypes/Proteins", DataTypeAttributes = new[] { "http://thermo.magellan.com/owl/DataTypes/Validated" })]
    [ConnectionPointDataContract("IncomingPeptideIsoforms", "http://thermo.magellan.com/owl/DataTypes/PeptideModificationIsoformGroups")]
    [ConnectionPointDataContract("OutgoingNormalisations", "http://thermo.magellan.com/owl/DataTypes/Proteins",
                                 DataTypeAttributes = new[] { "http://thermo.magellan.com/owl/DataTypes/Normalised" })]
    public partial class NormalisationPlusNode : ProcessingNode, IReprocessing
    {
        /// <summary>
        /// Gets or sets the method to use for normalisation.
        /// </summary>
        [StringSelectionParameter(DisplayName = "Normalisation Method",
                                    Description = "Method to normalise samples.- Sum normalisation scales protein areas such that the sum of all protein areas per sample is constant after normalisation.- Median intensity normalisation scales areas such that the median area per sample is constant after normalisation.",
                                    SelectionValues = ["sum", "median intensity", "bait per condition"],
                                    DefaultValue = "sum",
                                    Position = 1)]
        public SimpleSelectionParameter<string> NormMethod;

        /// <summary>
        /// Gets or sets the method to use for imputation
        /// </summary>
        [StringSelectionParameter(DisplayName = "Imputation Method",
                                    Description = "Method to determine quantitative value for proteins lacking quantification in order to replace missing values.",
                                    SelectionValues = ["min", "5 percentile"],
                                    DefaultValue = "5 percentile",
                                    Position = 2)]
        public SimpleSelectionParameter<string> ImputationMethod;

        // Shared category name, so all protein filter parameters are grouped together in the
        // parameter editor.
        const string CategoryProteinSelection = "Protein Filter";
        /// <summary>
        /// Gets or sets the list of accessions to normalize against.
        /// </summary>
        [MultilineStringParameter(DisplayName = "Protein accession",
                                Description = "A list of accessions of proteins normalize against.",
                                Category = CategoryProteinSelection,
                                EditorGuid = "6ED9DDD9-6372-4ED8-99B5-7EE61C3BE57C",
                                Position = 4)]
        public MultilineStringParameter Accessions;

        /// <summary>
        /// Specifies how much percentage of the samples in a ratio have to be quantified in order to create a ratio.
        /// </summary>
        [DoubleParameter(DisplayName = "Filter fraction",
                        Description = "Minimum fraction of quantified samples required to create a ratio per protein.",
                        DefaultValue = "0.65", MinimumValue = "0", MaximumValue = "1",
                        Position = 5)]
        public DoubleParameter FilterFraction;

        /// <summary>
        /// Gets or sets a value indicating whether only master proteins should be processed.
        /// </summary>
        [BooleanParameter(DisplayName = "Master only",
                            Description = "",
                            Category = CategoryProteinSelection,
                            ValueRequired = true,
                            DefaultValue = "true",
                            IsAdvanced = true,
                            Position = 10)]
        public BooleanParameter MasterProteinsOnly;

        /// <summary>
        /// Gets or sets a value indicating which mach type is at least required.
        /// </summary>
        [EnumParameter(DisplayName = "Minimum confidence",
                        Description = "",
                        Category = CategoryProteinSelection,
                        ValueRequired = false,
                        UnderlyingType = typeof(MatchConfidence),
                        DefaultValue = "High",
                        IsAdvanced = true,
                        Position = 11)]
        public Thermo.Magellan.Processing.Parameters.EnumParameter MinimumConfidence;

        /// <summary>
        /// Specifies whether contaminant proteins should be excluded from processing.
        /// </summary>
        [BooleanParameter(DisplayName = "Exclude contaminants",
                        Description = "",
                        Category = CategoryProteinSelection,
                        ValueRequired = true,
                        DefaultValue = "false",
                        IsAdvanced = false,
                        Position = 12)]
        public BooleanParameter ExcludeContaminants;

        // Shared category name, so the sample filter parameters are grouped together in the
        // parameter editor.
        const string CategorySampleSelection = "Sample Filter";
        /// <summary>
        /// Gets or sets wheter wash items shall be ignored
        /// </summary>
        [BooleanParameter(DisplayName = "Exclude Washes",
                    Description = "Any sample having a specific factor value assigned will be excluded (default: 'Wash').",
                    Category = CategorySampleSelection,
                    ValueRequired = true,
                    DefaultValue = "false",
                    IsAdvanced = false,
                    Position = 13)]
        public BooleanParameter ExcludeWashes;

        //Advanced Parameters within Filter Settings
        [StringParameter(DisplayName = "Wash Pattern",
                    Description = "",
                    Category = CategorySampleSelection,
                    ValueRequired = true,
                    DefaultValue = "Wash",
                    IsAdvanced = true,
                    IsConfig = true,
                    Position = 15)]
        public StringParameter WashItemName;

        /// <summary>
        /// Gets or sets a value indicating whether this processing node is reprocessing.
        /// </summary>
        public bool IsReprocessing { get; set; }

        /// <summary>
        /// Callback indicating the node instance has been initialized
        /// gets executed once at creation time
        /// </summary>
        public override void OnNodeInitialized()
        {
            base.OnNodeInitialized();
        }

        /// <summary>
        /// Is executed after the node was started and all extensions have been loaded.
        /// Gets called after the last parent node finished its work.
        /// </summary>
        public override void OnAllParentNodesFinished()
        {
            // Both the node version and the assembly version are logged, so results can be matched
            // to the build that produced them.
            this.SendAndLogMessage($"Node v{ProcessingNodeInfo.MainVersion}.{ProcessingNodeInfo.MinorVersion}, Assembly v{Assembly.GetExecutingAssembly().GetName().Version}", true);

            // Only the first grouping and quantification extension is used; any further ones are
            // ignored.
            var analysisExtension = ProcessingServices.CurrentWorkflow.GetWorkflow().AnalysisDefinition.AnalysisDefinitionExtensions
                .OfType<GroupingAndQuantificationAnalysisDefinitionExtension>().FirstOrDefault();
            var ratios = analysisExtension?.QuanRatios.ToArray();

            // A missing ratio definition is only a warning. Normalisation, imputation and the
            // maxima columns still run, and the ratio steps below are skipped when the list is
            // empty.
            if (!ratios.Any())
            {
                this.SendAndLogWarningMessage("No ratios defined.", true);
            }

            // Process proteins.
            ProcessProteins(ratios);

            // Process child entities.
            ProcessChildEntities<TargetPeptideGroup>("1ecb0b61-ad26-4694-abf3-8d4550248d51", ratios);
            // All child entity types are looked up with the same quantification property id.
            ProcessChildEntities<TargetPeptideSpectrumMatch>("1ecb0b61-ad26-4694-abf3-8d4550248d51", ratios);

            // Process isoform groups if available.
            if (this.EntityDataService.ContainsEntity<TargetPeptideIsoformGroup>())
            {
                // Isoform groups exist only when the corresponding upstream data is present, so
                // they are processed conditionally. Peptide groups and PSMs are processed
                // unconditionally.
                ProcessChildEntities<TargetPeptideIsoformGroup>("1ecb0b61-ad26-4694-abf3-8d4550248d51", ratios);
            }

            //Notify workflow
            FireProcessingFinishedEvent(new ResultsArguments(new[] { "http://thermo.magellan.com/owl/DataTypes/Proteins" }));
        }

        /// <summary>
        /// Processes the protein entities to normalise the values.
        /// </summary>
        /// <param name="quanRatios">List of ratios from the analysis extension.</param>
        private void ProcessProteins(IEnumerable<QuanRatio> quanRatios)
        {
            // The entity type is used here only for the display-name prefix in log messages.
            var entityType = this.EntityDataService.GetEntity<TargetProtein>();

            //Normalise proteins
            var columnContext = this.GetQuantificationContext<TargetProtein>("878ebb74-aac1-40e6-a055-3e850a5acae6", new[] { "ResultItemDataPurpose/QuanAbundances", "DataDistribution/Area" });
            // Without a matching abundance column, nothing is written for proteins, neither maxima
            // nor ratios.
            if (columnContext != null)
            {
                Log($"Found quantification property '{columnContext.Property.PropertyDescription.DisplayName}'");

                // New columns are placed five positions after the source quantification column, so
                // the derived columns appear next to it in the grid.
                var nextPosition = columnContext.Property.GridDisplayOptions.VisiblePosition + 5;
                var columnContextFactory = new ColumnContextFactory<TargetProtein>(this.EntityDataService, this.ProcessingNodeID, nextPosition);

                // Blank lines are dropped and surrounding whitespace is trimmed, so an empty text
                // box yields an empty accession list.
                var accessions = Accessions.ValueLines.Where(line => !string.IsNullOrWhiteSpace(line)).Select(line => line.Trim()).ToArray();

                // Filter used to select proteins of interest for normalisation.
                var proteinFilter = new ProteinFilter(this.EntityDataService, MasterProteinsOnly.Value, (MatchConfidence)MinimumConfidence.Value, accessions, ExcludeContaminants.Value);
                // Box filter used to select experiments from defined boxes.
                var boxFilter = new BoxFilter(ProcessingServices, ExcludeWashes.Value, WashItemName.Value);

                //calculate per-node maxima
                columnContextFactory.Transform(PropertyDescriptions.CreateMaxQuanAreas(columnContext),
                                  columnContext,
                                  proteinFilter.ConsiderForValueAssignment,
                                  values => GetMax(values));

                // Normalise abundances.
                Log($"Using normalisation method '{NormMethod.Value}'.");

                // Order matters here. Raw maxima are written first, then normalisation produces a
                // new context. That normalised context, not the raw one, is what imputation and
                // the ratio step consume.
                Normaliser normaliser = new(ProcessingServices, columnContextFactory, NormMethod.Value, proteinFilter, boxFilter);
                var normalisedContext = normaliser.Normalise(columnContext);

                //calc normalisation maxima
                columnContextFactory.Transform(PropertyDescriptions.CreateMaxNormalisedAreas(normalisedContext),
                                  normalisedContext,
                                  proteinFilter.ConsiderForValueAssignment,
                                  values => GetMax(values));

                // Impute missing abundances.
                Log($"Using imputation method '{ImputationMethod.Value}'.");

                Imputator imputator = new(columnContextFactory, proteinFilter, ImputationMethod.Value);
                // Imputation works on the normalised values, so filled-in abundances are on the
                // same scale as the measured ones. Its result is a separate context, so the
                // normalised values stay available alongside it.
                var imputedContext = imputator.Impute(normalisedContext);

                //calc imputation maxima
                columnContextFactory.Transform(PropertyDescriptions.CreateMaxImputedAreas(imputedContext),
                                  imputedContext,
                                  proteinFilter.ConsiderForValueAssignment,
                                  values => GetMax(values));

                // Process ratios.
                if (quanRatios.Any())
                {
                    LogTemporary($"Calculating ratios...");

                    // Only protein ratios are restricted by the protein filter. Child entities
                    // below get no such predicate.
                    var ratioProcessor = new RatioProcessor<TargetProtein>(columnContextFactory, quanRatios, FilterFraction.Value, proteinFilter.ConsiderForValueAssignment);

                    // Protein ratios receive both the normalised and the imputed contexts, so the
                    // processor can see which values were measured and which were imputed.
                    ratioProcessor.Process(normalisedContext, imputedContext);

                    Log($"Calculating ratios finished.");
                }
            }
            else
            {
                Log($"No quantification property found, skipping further processing for this entity.");
            }

            // Messages are prefixed with the entity display name so protein and child-entity logs
            // can be told apart.
            void Log(string message)
            {
                this.SendAndLogMessage($"{entityType.DisplayName}: {message}", true);
            }

            void LogTemporary(string message)
            {
                this.SendAndLogTemporaryMessage($"{entityType.DisplayName}: {message}", true);
            }
        }

        /// <summary>
        /// Utility function to calculate maximum of values in groups.
        /// </summary>
        /// <param name="values">Values to calculate maxima from.</param>
        /// <returns>Maximum of the values, or null if there is no value.</returns>
        private double? GetMax(IEnumerable<double?> values)
        {
            //filter nans, only real values passed to max calc
            values = values.Where(x => x != null);

            // Missing values are removed before taking the maximum, and a group with no quantified
            // values yields null rather than a number. For example, {null, 3.2, 1.5} gives 3.2,
            // and {null, null} gives null.
            if (!values.Any())
            {
                return null;
            }

            return values.Max();

        }

        /// <summary>
        /// Processes the child entites to calculate ratios.
        /// </summary>
        /// <typeparam name="TEntity"></typeparam>
        /// <param name="guid">Id of quantification property containing quanification information.</param>
        /// <param name="quanRatios">List of ratios from the analysis extension.</param>
        private void ProcessChildEntities<TEntity>(string guid, IEnumerable<QuanRatio> quanRatios)
            where TEntity : DynamicEntity
        {
            // The entity type is used here only for the display-name prefix in log messages, as in
            // ProcessProteins.
            var entityType = this.EntityDataService.GetEntity<TEntity>();

            // Child entities also accept a raw-value purpose, which the protein lookup does not.
            // This lets peptide groups, PSMs and isoform groups match whichever quantification
            // column they carry.
            var columnContext = this.GetQuantificationContext<TEntity>(guid, new[] { "ResultItemDataPurpose/QuanAbundances", "ResultItemDataPurpose/QuanRawValue", "DataDistribution/Area" });
            // Without a matching column this entity type is skipped entirely; other entity types
            // are still processed.
            if (columnContext != null)
            {
                Log($"Found quantification property '{columnContext.Property.PropertyDescription.DisplayName}'");

                var nextPosition = columnContext.Property.GridDisplayOptions.VisiblePosition + 5;
                var columnContextFactory = new ColumnContextFactory<TEntity>(this.EntityDataService, this.ProcessingNodeID, nextPosition);

                // Process ratios.
                if (quanRatios.Any())
                {
                    LogTemporary($"Calculating ratios...");

                    // Unlike proteins, child entities use their raw quantification column
                    // directly. No normalisation, imputation or protein filter is applied before
                    // ratios are formed.
                    var ratioProcessor = new RatioProcessor<TEntity>(columnContextFactory, quanRatios, FilterFraction.Value);

                    // Process the ratios. Do not consider variation for child entities as this is currently not handled in the original routine.
                    ratioProcessor.Process(columnContext);

                    Log($"Calculating ratios finished.");
                }
            }
            else
            {
                Log($"No quantification property found, skipping further processing for this entity.");
            }

            void Log(string message)
            {
                this.SendAndLogMessage($"{entityType.DisplayName}: {message}", true);
            }

            void LogTemporary(string message)
            {
                this.SendAndLogTemporaryMessage($"{entityType.DisplayName}: {message}", true);
            }
        }

    }
}
