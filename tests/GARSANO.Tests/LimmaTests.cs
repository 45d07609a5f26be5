/*
 * Checks the limma step that runs after normalisation: the p-value, adjusted p-value, significance
 * and min p-value columns it adds to proteins, the warnings when no ratio can be tested, and the
 * reading of its tab-separated result file. Each study run goes through TestStudy, and the
 * returned report is queried by accession and column name. Column names carry the data kind in
 * brackets, normalised or imputed, followed by the ratio as numerator/denominator.
 */
using System.Globalization;
using System.IO;
using System.Linq;
using ConsensusWorkflow;
using GARSANO.LimmaNode.Utils;
using Thermo.PD.EntityDataFramework;
using Xunit;

namespace GARSANO.Tests
{
    /// <summary>
    /// The limma node, started by the example host when the NormalisationPlus node has finished.
    /// </summary>
    public class LimmaTests
    {
        [Theory]
        [InlineData("en-US")]
        [InlineData("de-DE")]
        public void AddsLimmaPValuesForEachRatio(string culture)
        {
            // A comma as the decimal separator must not reach R's input or the reading of its results.
            var current = CultureInfo.CurrentCulture;
            // The culture is switched only around the run and restored in finally, so a failing
            // run cannot leave later tests in de-DE; the assertions below run under the restored
            // culture.
            CultureInfo.CurrentCulture = new CultureInfo(culture);
            // L1 rises eightfold in B, L3 fourfold in C, both below the box medians; the others stay flat.
            StudyReport study;
            try
            {
                // The arguments are: samples mapped to groups (three each for A, B and C), protein
                // rows whose nine trailing numbers follow the samples A1 to C3, ratio lines as
                // numerator then denominator, and a setting.
                study = TestStudy.RunStudy(
                    "A1\tA\nA2\tA\nA3\tA\nB1\tB\nB2\tB\nB3\tB\nC1\tC\nC2\tC\nC3\tC",
                    "L1\tTrue\tHigh\tFalse\t100\t105\t98\t800\t810\t790\t100\t104\t99\n" +
                    "L2\tTrue\tHigh\tFalse\t2500\t2600\t2400\t2450\t2550\t2500\t2520\t2480\t2400\n" +
                    "L3\tTrue\tHigh\tFalse\t150\t155\t145\t152\t148\t150\t600\t590\t605\n" +
                    "L4\tTrue\tHigh\tFalse\t4000\t4200\t3900\t4100\t3960\t4040\t3980\t4020\t4120\n" +
                    "L5\tTrue\tHigh\tFalse\t3000\t2900\t3100\t3050\t2950\t3000\t3100\t2900\t3000\n" +
                    "L6\tTrue\tHigh\tFalse\t5000\t5100\t4900\t4950\t5050\t5000\t5025\t4975\t5000",
                    "B\tA\nC\tA",
                    "NormMethod=median intensity");
            }
            finally
            {
                CultureInfo.CurrentCulture = current;
            }

            // The normalised and the imputed data are tested separately, and each gets its own set
            // of columns.
            foreach (var kind in new[] { "normalised", "imputed" })
            {
                var l1 = study.Value<TargetProtein>("L1", $"p-Value ({kind}) B/A").Value;
                var l3 = study.Value<TargetProtein>("L3", $"p-Value ({kind}) C/A").Value;
                Assert.True(l1 < 0.001, $"{kind}: {l1}");
                Assert.True(study.Value<TargetProtein>("L2", $"p-Value ({kind}) B/A") > 0.1);
                // The min p-Value column holds the smallest p-value over a protein's ratios: for
                // L1 that is its B/A value, since its change lies only in B, and for L3 it is its
                // C/A value.
                Assert.Equal(l1, study.Value<TargetProtein>("L1", $"min p-Value ({kind})"));
                Assert.Equal(l3, study.Value<TargetProtein>("L3", $"min p-Value ({kind})"));
                // The adjusted p-value is expected never to fall below the raw one.
                Assert.True(study.Value<TargetProtein>("L1", $"Adjusted p-Value ({kind}) B/A") >= l1);
                // Significance is −log10 of the p-value, checked to six decimals; for example, p =
                // 0.0001 gives 4.
                Assert.Equal(-System.Math.Log10(l1), study.Value<TargetProtein>("L1", $"Significance ({kind}) B/A").Value, 6);
            }
        }

        /// <summary>
        /// The ratio Wash/A fails because W1 is the only wash sample in the default study. Both an
        /// empty ratio list and Wash/A end with a warning in the log and no p-value column.
        /// </summary>
        [Theory]
        [InlineData("", "No ratios defined.")]
        [InlineData("Wash\tA", "Skipping calculation as no valid ratios were found!")]
        public void WithoutQualifyingRatioWarnsAndWritesNothing(string ratios, string warning)
        {
            var log = TestStudy.RunAndReadLog(ratios, out var study);

            Assert.Contains("WARNING: " + warning, log);
            Assert.DoesNotContain(study.GetColumns<TargetProtein>(), c => c.Name.Contains("p-Value"));
        }

        [Fact]
        public void OnlyRatiosWithTwoSamplesOnBothSidesAreTested()
        {
            // Wash/A fails the two-samples rule, but B/A passes, so B/A is still tested.
            TestStudy.RunAndReadLog("Wash\tA\nB\tA", out var study);
            var names = study.GetColumns<TargetProtein>().Select(c => c.Name).ToArray();

            // The untested ratio still gets its fold change; only the limma columns are left out.
            Assert.Contains("Fold change Wash/A", names);
            Assert.DoesNotContain("p-Value (normalised) Wash/A", names);
            Assert.NotNull(study.Value<TargetProtein>("P1", "p-Value (normalised) B/A"));
            // P7 has no fold change B/A and so is not tested.
            Assert.Null(study.Value<TargetProtein>("P7", "p-Value (normalised) B/A"));
        }

        [Fact]
        public void ReadsResultFileWithMissingValues()
        {
            var file = Path.GetTempFileName();
            var service = new TabSeparatedService(null);

            // NA reads as null, while the other numbers on the same row are still parsed.
            File.WriteAllText(file, "accession\tpValue\tpValueAdjusted\tsignificance\nX5\tNA\t0.5\tNA\n");
            var result = service.Read(file).Single();
            Assert.Equal(5, result.ID);
            Assert.Null(result.PValue);
            Assert.Equal(0.5, result.PValueAdjusted);
            Assert.Null(result.Significance);

            // A file without the significance column yields no rows at all, rather than rows with
            // a null significance.
            File.WriteAllText(file, "accession\tpValue\tpValueAdjusted\nX5\t0.1\t0.5\n");
            Assert.Empty(service.Read(file));
        }
    }
}
