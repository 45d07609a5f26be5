using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using ConsensusWorkflow;
using Xunit;

// The tests swap the standard error writer to read the nodes' log.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace GARSANO.Tests
{
    /// <summary>
    /// A small study, written to a folder and run through the example host. With the default
    /// parameters P1, P2, P3, P4 (a contaminant) and P7 drive the sum normalisation: box sums 1000,
    /// 800, 1200, 1000 and 50, median 1000; P5 is no master protein and P6 has low confidence.
    /// </summary>
    public static class TestStudy
    {
        public const string Samples = "A1\tA\nA2\tA\nB1\tB\nB2\tB\nW1\tWash";

        public const string Proteins =
            "P1\tTrue\tHigh\tFalse\t100\t200\t100\t400\t10\n" +
            "P2\tTrue\tHigh\tFalse\t300\t120\t300\t100\t10\n" +
            "P3\tTrue\tHigh\tFalse\t100\t\t300\t100\t10\n" +
            "P4\tTrue\tHigh\tTrue\t400\t400\t500\t400\t10\n" +
            "P5\tFalse\tHigh\tFalse\t50\t50\t50\t50\t10\n" +
            "P6\tTrue\tLow\tFalse\t70\t70\t70\t70\t10\n" +
            "P7\tTrue\tHigh\tFalse\t100\t80\t\t\t10";

        public static StudyReport Run(params string[] parameters)
        {
            return RunStudy(Samples, Proteins, "B\tA", parameters);
        }

        /// <summary>
        /// Samples are rows of Sample and Condition, proteins rows of Accession, Master, Confidence,
        /// Contaminant and one abundance a sample, ratios rows of Numerator and Denominator.
        /// </summary>
        public static StudyReport RunStudy(string samples, string proteins, string ratios, params string[] parameters)
        {
            var folder = Path.Combine(Path.GetTempPath(), "GARSANO.Tests", Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            var sampleNames = string.Join("\t", samples.Split('\n').Select(row => row.Split('\t')[0]));
            Write(folder, "samples.tsv", "Sample\tCondition", samples);
            Write(folder, "ratios.tsv", "Numerator\tDenominator", ratios);
            Write(folder, "proteins.tsv", "Accession\tMaster\tConfidence\tContaminant\t" + sampleNames, proteins);
            Write(folder, "peptides.tsv", "Sequence\tA1\tA2\tB1\tB2\tW1", "PEP1\t100\t200\t400\t800\t1\nPEP2\t100\t\t\t100\t1");
            Write(folder, "psms.tsv", "PSM\tA1\tA2\tB1\tB2\tW1", "PSM1\t50\t50\t100\t100\t5");
            Write(folder, "isoforms.tsv", "Isoform\tA1\tA2\tB1\tB2\tW1", "ISO1\t10\t10\t5\t5\t1");

            var study = StudyReport.Load(folder);
            study.Run(parameters.Select(p => p.Split('=')).ToDictionary(p => p[0], p => p[1]));
            return study;
        }

        /// <summary>
        /// Runs the study and returns what the nodes logged.
        /// </summary>
        public static string RunAndReadLog(string ratios, out StudyReport study)
        {
            var log = new StringWriter();
            var error = Console.Error;
            Console.SetError(log);
            try
            {
                study = RunStudy(Samples, Proteins, ratios);
            }
            finally
            {
                Console.SetError(error);
            }
            return log.ToString();
        }

        /// <summary>
        /// The value of one column (a distribution column's box as "property box") of the entity
        /// whose first column is the given id; null where missing.
        /// </summary>
        public static double? Value<T>(this StudyReport study, string id, string column) where T : class
        {
            var columns = study.GetColumns<T>().ToArray();
            var entity = study.Report.CreateEntityItemReader().ReadAll<T>().Single(e => (string)columns[0].Read(e) == id);
            return (double?)columns.Single(c => c.Name == column).Read(entity);
        }

        private static void Write(string folder, string file, string header, string rows)
        {
            File.WriteAllText(Path.Combine(folder, file), header + "\n" + rows + "\n");
        }
    }
}
