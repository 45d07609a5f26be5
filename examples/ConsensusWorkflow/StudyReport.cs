/*
 * Builds a study and an in-memory report from a folder of tab-separated tables, runs the
 * NormalisationPlus node and then the limma node over them as the host would, and prints every
 * entity table back as text. Load must come first: it fills Report and sets services, and both are
 * handed to every node that CreateNode makes. Load reads the samples, each with one Condition
 * value, and the ratios, each a pair of condition groups. It then adds each entity table through
 * AddTable, which gives the table an identifier column and an abundance distribution with one box
 * per sample. Print reads the report through GetColumns, which splits each distribution property
 * into one column per box.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using GARSANO.LimmaNode;
using GARSANO.NormalisationPlus;
using Thermo.Magellan.BL.Processing.Interfaces;
using Thermo.Magellan.EntityDataFramework;
using Thermo.Magellan.Processing.Parameters.Attributes;
using Thermo.Magellan.Processing.Workflows;
using Thermo.Magellan.Proteomics;
using Thermo.Magellan.StudyManagement.DataObjects;
using Thermo.PD.EntityDataFramework;

namespace ConsensusWorkflow
{
    /// <summary>
    /// The host's part: a report built from a study folder, and the two nodes run on it as the host
    /// runs them.
    /// </summary>
    public class StudyReport
    {
        /// <summary>
        /// The one report that Load fills and that every node made by CreateNode receives, so Print
        /// afterwards shows whatever the nodes wrote into it.
        /// </summary>
        public EntityDataService Report { get; } = new EntityDataService();
        /// <summary>
        /// Set only in Load; nodes reach the study through its CurrentWorkflow, so Run relies on
        /// Load having run first.
        /// </summary>
        private ProcessingServices services;

        /// <summary>
        /// Reads samples.tsv (Sample, Condition), ratios.tsv (Numerator, Denominator), proteins.tsv
        /// (Accession, Master, Confidence, Contaminant, one abundance column a sample), peptides.tsv
        /// and psms.tsv (an identifier, one abundance column a sample) and isoforms.tsv if present.
        /// </summary>
        public static StudyReport Load(string folder)
        {
            var study = new StudyReport();
            // One study variable object shared by every sample's factor value and by
            // StudyVariablesForGrouping, so both refer to the same Condition.
            var condition = new StudyVariable { Name = "Condition", Kind = StudyVariableKind.Isobaric };
            // Skip(1) drops the header row; a data row such as "S1\tTreated" gives sample S1 in
            // condition Treated, and samples keep file order.
            var samples = ReadTable(Path.Combine(folder, "samples.tsv")).Skip(1).Select(row => new Sample
            {
                Name = row[0],
                SampleType = "Sample",
                FactorValues = { new FactorValue { Factor = condition, OptionValue = new FactorOption { ValueString = row[1] } } }
            }).ToList();

            // Makes a new group on each call from the samples whose first factor value equals the
            // name exactly (case-sensitive); a name no sample has gives a group with no samples,
            // not an error.
            SampleGroup GetGroup(string name) => new SampleGroup
            {
                SampleGroupName = name,
                Samples = samples.Where(s => s.FactorValues[0].OptionValue.ValueString == name)
                    .Select(s => new SampleInfo { SampleName = s.Name, StudyVariablesBasedSampleName = name }).ToArray()
            };

            var extension = new GroupingAndQuantificationAnalysisDefinitionExtension { StudyVariablesForGrouping = { condition } };
            // After the header, column 0 is the numerator condition and column 1 the denominator,
            // so "Treated\tControl" gives the ratio Treated over Control.
            extension.QuanRatios.AddRange(ReadTable(Path.Combine(folder, "ratios.tsv")).Skip(1)
                .Select(row => new QuanRatio { Numerator = GetGroup(row[0]), Denominator = GetGroup(row[1]) }));
            var analysis = new AnalysisDefinition { StudyDefinition = new StudyDefinition { Samples = samples }, AnalysisDefinitionExtensions = { extension } };
            // The nodes find the study and its extensions through
            // CurrentWorkflow.GetWorkflow().AnalysisDefinition.
            study.services = new ProcessingServices { CurrentWorkflow = new CurrentWorkflow(new Workflow { AnalysisDefinition = analysis }) };

            var proteinFile = Path.Combine(folder, "proteins.tsv");
            // Protein abundances start at column 4, after Accession, Master, Confidence and
            // Contaminant; UniqueSequenceID is the 1-based data row number.
            var proteins = study.AddTable(proteinFile, "Proteins", 4, (row, i) => new TargetProtein { UniqueSequenceID = i + 1, Accession = row[0] });
            // The file is read again to get the same data rows in the same order, so row i lines
            // up with proteins[i] in AddColumn's Zip.
            var rows = ReadTable(proteinFile).Skip(1).ToArray();
            // A true cell gives IsMasterProtein and a false one null, so only master proteins
            // carry a value; text other than true or false makes bool.Parse throw.
            study.AddColumn(proteins, new PropertyDescription { DisplayName = "Master", DataPurpose = "ResultItemDataPurpose/IsMasterProtein" },
                rows.Select(row => bool.Parse(row[1]) ? (object)MasterProteinAssessment.IsMasterProtein : null));
            var confidenceMap = new DataDistributionMap<int>("Confidence", "Confidence", "Confidences", "Protein confidence", null);
            // A one-box int distribution: the confidence of each protein lives at box position 1.
            confidenceMap.SetBoxes(new[] { new DataDistributionBox(1, "Confidence", string.Empty) });
            study.AddColumn(proteins, new PropertyDescription { DisplayName = "Confidence", DataPurpose = "ResultItemDataPurpose/ProteinConfidence" },
                rows.Select(row =>
                {
                    var value = confidenceMap.CreateValue();
                    // The cell must be a MatchConfidence member name, or Enum.Parse throws; the
                    // member is stored as its int value.
                    confidenceMap.SetValue(value, 1, (int)(MatchConfidence)Enum.Parse(typeof(MatchConfidence), row[2]));
                    return value;
                }), confidenceMap);
            study.AddColumn(proteins, new PropertyDescription { DisplayName = "Contaminant" }, rows.Select(row => (object)bool.Parse(row[3])));

            // Peptide groups and PSMs carry only their identifier column and abundances, which
            // start at column 1.
            study.AddTable(Path.Combine(folder, "peptides.tsv"), "Peptide Groups", 1, (row, i) => new TargetPeptideGroup());
            study.AddTable(Path.Combine(folder, "psms.tsv"), "PSMs", 1, (row, i) => new TargetPeptideSpectrumMatch());
            // isoforms.tsv is optional; without it the report holds no isoform type, and Print
            // skips that table.
            if (File.Exists(Path.Combine(folder, "isoforms.tsv")))
            {
                study.AddTable(Path.Combine(folder, "isoforms.tsv"), "Peptide Isoform Groups", 1, (row, i) => new TargetPeptideIsoformGroup());
            }
            return study;
        }

        /// <summary>
        /// Sets each parameter over its default, runs the NormalisationPlus node, and starts the limma
        /// node when NormalisationPlus fires its finished event.
        /// </summary>
        public void Run(IDictionary<string, string> parameters)
        {
            var normalisation = this.CreateNode<NormalisationPlusNode>(1);
            foreach (var parameter in parameters)
            {
                // A key must match a public field of NormalisationPlusNode exactly, or Run throws
                // before any node starts. The field's parameter attribute turns the text into a
                // parameter object; fields not named keep the default set by the node constructor.
                var field = typeof(NormalisationPlusNode).GetField(parameter.Key) ?? throw new ArgumentException($"Unknown parameter '{parameter.Key}'.");
                field.SetValue(normalisation, field.GetCustomAttribute<ParameterAttribute>().CreateParameter(parameter.Value));
            }
            // Subscribed before OnAllParentNodesFinished, so a finished event fired during that
            // call still starts limma; limma runs only if NormalisationPlus fires the event.
            normalisation.ProcessingFinished += (sender, e) =>
            {
                var limma = this.CreateNode<LimmaNode>(2);
                limma.OnNodeInitialized();
                // Limma shares Report and services with NormalisationPlus, so it reads what
                // NormalisationPlus wrote.
                limma.OnParentNodeFinished(normalisation, e);
            };
            // The same order of calls as the host: initialise, then report that all parents have
            // finished.
            normalisation.OnNodeInitialized();
            normalisation.OnAllParentNodesFinished();
        }

        /// <summary>
        /// Every entity table of the report as tab-separated text.
        /// </summary>
        public void Print(TextWriter writer)
        {
            // Tables print in this fixed order; a type the report does not hold prints nothing.
            this.Print<TargetProtein>(writer);
            this.Print<TargetPeptideGroup>(writer);
            this.Print<TargetPeptideSpectrumMatch>(writer);
            this.Print<TargetPeptideIsoformGroup>(writer);
        }

        /// <summary>
        /// The columns of an entity table, a distribution column one column a box named
        /// "property box"; each reads an entity's value, null where missing.
        /// </summary>
        public IEnumerable<(string Name, Func<object, object> Read)> GetColumns<T>() where T : class
        {
            foreach (var property in this.Report.GetEntity<T>().GetProperties())
            {
                // A property is split only when its type name is DataDistribution and a registered
                // map has its id; otherwise it is one column with the raw value.
                var map = this.Report.ReportFile.DataDistributionMaps.FirstOrDefault(m => m.Id == property.SpecialValueTypeId);
                if (property.SpecialValueTypeName != "DataDistribution" || map == null)
                {
                    yield return (property.Name, property.GetValue);
                    continue;
                }
                foreach (var box in map.Boxes)
                {
                    // Each box gives a column such as "Abundances S1". Only int and double maps
                    // can be read; any other map fails the cast when the column is read.
                    yield return ($"{property.Name} {box.Name}", entity => map is DataDistributionMap<int> ints
                        ? ints.GetValue(property.GetValue(entity) as DataDistributionValue, box.Position)
                        : ((DataDistributionMap<double>)map).GetValue(property.GetValue(entity) as DataDistributionValue, box.Position));
                }
            }
        }

        private void Print<T>(TextWriter writer) where T : class
        {
            if (!this.Report.ContainsEntity<T>())
            {
                return;
            }
            // The columns are fixed once, so the header and every row have the same cells in the
            // same order.
            var columns = this.GetColumns<T>().ToArray();
            writer.WriteLine($"# {this.Report.GetEntity<T>().DisplayName}");
            writer.WriteLine(string.Join("\t", columns.Select(c => c.Name)));
            foreach (var entity in this.Report.CreateEntityItemReader().ReadAll<T>())
            {
                // Doubles are written with G6 in the invariant culture, so 1234.56789 becomes
                // 1234.57; string.Join writes null values as empty cells.
                writer.WriteLine(string.Join("\t", columns.Select(c => c.Read(entity)).Select(v => v is double value ? value.ToString("G6", CultureInfo.InvariantCulture) : v)));
            }
            // A blank line separates one table from the next.
            writer.WriteLine();
        }

        private T CreateNode<T>(int id) where T : ProcessingNode, new()
        {
            // Each node gets a new, uniquely named folder under the temporary path; nothing here
            // deletes it.
            var scratch = Path.Combine(Path.GetTempPath(), "ConsensusWorkflow", Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(scratch);
            return new T { EntityDataService = this.Report, ProcessingServices = this.services, ProcessingNodeID = id, NodeScratchDirectory = scratch };
        }

        /// <summary>
        /// Adds the entities of a table, with its identifier column (the first) and its abundances
        /// (the columns from the given one on, one a sample, an empty cell missing).
        /// </summary>
        private T[] AddTable<T>(string file, string displayName, int firstAbundance, Func<string[], int, T> create) where T : class
        {
            // table[0] is the header: its first cell names the identifier column, and its cells
            // from firstAbundance on name the samples.
            var table = ReadTable(file);
            var rows = table.Skip(1).ToArray();
            var entities = rows.Select(create).ToArray();
            // AddEntities replaces any entity type of T that was added earlier.
            this.Report.AddEntities(displayName, entities);
            this.AddColumn(entities, new PropertyDescription { DisplayName = table[0][0] }, rows.Select(row => row[0]));

            var map = new DataDistributionMap<double>("Abundances", "Sample", "Samples", "Abundance per sample", null);
            // Boxes are numbered from 1 in header order, so a header "Sequence\tS1\tS2" with
            // firstAbundance 1 gives S1 at position 1 and S2 at position 2.
            map.SetBoxes(table[0].Skip(firstAbundance).Select((name, i) => new DataDistributionBox(i + 1, name, string.Empty)));
            this.AddColumn(entities, new PropertyDescription { DisplayName = "Abundances", DataPurpose = "ResultItemDataPurpose/QuanAbundances" },
                rows.Select(row =>
                {
                    var value = map.CreateValue();
                    foreach (var box in map.Boxes)
                    {
                        // Box position p reads column firstAbundance + p - 1; an empty cell stores
                        // null, and a row shorter than the header throws.
                        var cell = row[firstAbundance + box.Position - 1];
                        map.SetValue(value, box.Position, cell.Length == 0 ? null : double.Parse(cell, CultureInfo.InvariantCulture));
                    }
                    return value;
                }), map);
            return entities;
        }

        private void AddColumn<T>(T[] entities, PropertyDescription description, IEnumerable<object> values, DataDistributionMap map = null) where T : class
        {
            var property = PropertyAccessorFactory.CreateDynamicPropertyAccessor<T, object>(description);
            // Only distribution columns register their map and point to it by id, which GetColumns
            // and the nodes use to find the map.
            if (map != null)
            {
                this.Report.ReportFile.AddDataDistributionMaps(map);
                property.SpecialValueTypeName = "DataDistribution";
                property.SpecialValueTypeId = map.Id;
            }
            // The property is registered before the batch is written, under creator id 0.
            this.Report.RegisterProperty(0, property);
            var batch = new EntityPropertyValues<T>(this.Report, new[] { property });
            // Zip pairs values with entities by position and stops at the shorter sequence, so any
            // extra items get no value.
            foreach (var (entity, value) in entities.Zip(values, (e, v) => (e, v)))
            {
                batch.Add(entity, value);
            }
            this.Report.UpdateItems(batch);
        }

        private static string[][] ReadTable(string file)
        {
            // Empty lines are dropped anywhere, even before the header; cells are split on tabs
            // and are not trimmed.
            return File.ReadAllLines(file).Where(line => line.Length > 0).Select(line => line.Split('\t')).ToArray();
        }
    }
}
