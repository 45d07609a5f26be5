/*
 * Checks the NormalisationPlus node end to end on the default test study, with boxes A1, A2, B1,
 * B2 and W1. The tests cover the normalised, imputed and Max abundance columns, and per-ratio fold
 * changes with their log2, mean intensity and imputation rate. They also check how the Name=value
 * settings passed to TestStudy.Run change these results. Every test starts a fresh run and reads
 * values back by identifier and column name, and a null means the value was not written. The
 * expected numbers follow from the box factors in the class summary unless a setting changes them.
 */
using System.Linq;
using Thermo.PD.EntityDataFramework;
using Xunit;

namespace GARSANO.Tests
{
    /// <summary>
    /// The NormalisationPlus node run by the example host on <see cref="TestStudy"/>; with the
    /// default sum normalisation the boxes are scaled by 1, 1.25, 0.8333, 1 and 20.
    /// </summary>
    public class NormalisationPlusTests
    {
        [Fact]
        public void NormalisesAbundancesBySum()
        {
            var study = TestStudy.Run();

            // The expected values fit raw abundances times their box factors: A2 is 200 × 1.25 =
            // 250, B1 is 100 × 0.8333 = 83.333, and W1 is 10 × 20 = 200. That raw 10 is what
            // ExcludedWashesKeepTheirValues expects to stay unscaled.
            Assert.Equal(100, study.Value<TargetProtein>("P1", "Normalised Abundances A1").Value, 3);
            Assert.Equal(250, study.Value<TargetProtein>("P1", "Normalised Abundances A2").Value, 3);
            Assert.Equal(83.333, study.Value<TargetProtein>("P1", "Normalised Abundances B1").Value, 3);
            Assert.Equal(200, study.Value<TargetProtein>("P1", "Normalised Abundances W1").Value, 3);
            // A missing abundance stays missing after normalisation and is filled only in the
            // Imputed columns.
            Assert.Null(study.Value<TargetProtein>("P3", "Normalised Abundances A2"));
        }

        [Fact]
        public void AccessionListDrivesNormalisation()
        {
            // With P2 as the only listed accession, the factors are chosen to make P2 equal in
            // every box, so all five boxes give the same 120.
            var study = TestStudy.Run("Accessions=P2");

            foreach (var box in new[] { "A1", "A2", "B1", "B2", "W1" })
            {
                Assert.Equal(120, study.Value<TargetProtein>("P2", "Normalised Abundances " + box).Value, 3);
            }
        }

        [Fact]
        public void ImputesMissingAbundancesWithFifthPercentile()
        {
            var study = TestStudy.Run();

            // P3's A2 value is missing, so its imputed column takes the fifth-percentile value;
            // P1's A2 value is present and keeps its normalised 250.
            Assert.Equal(107.5, study.Value<TargetProtein>("P3", "Imputed Normalised Abundances A2").Value, 3);
            Assert.Equal(108.333, study.Value<TargetProtein>("P7", "Imputed Normalised Abundances B1").Value, 3);
            Assert.Equal(250, study.Value<TargetProtein>("P1", "Imputed Normalised Abundances A2").Value, 3);
        }

        [Fact]
        public void WritesMaxColumns()
        {
            var study = TestStudy.Run();
            // The Max columns are expected in this order: raw, then normalised, then imputed.
            var maxColumns = study.GetColumns<TargetProtein>().Where(c => c.Name.StartsWith("Max ")).Select(c => c.Name).ToArray();

            Assert.Equal(new[] { "Max Abundances", "Max Normalised Abundances", "Max Imputed Normalised Abundances" }, maxColumns);
            // Each stage takes its own maximum. P3 drops from 300 raw to 250 after scaling, and
            // imputed values count only in the third column, which gives P7 its 200.
            Assert.Equal(300, study.Value<TargetProtein>("P3", "Max Abundances").Value, 3);
            Assert.Equal(250, study.Value<TargetProtein>("P3", "Max Normalised Abundances").Value, 3);
            Assert.Equal(200, study.Value<TargetProtein>("P7", "Max Imputed Normalised Abundances").Value, 3);
            // P5 is removed by the default protein filters (see
            // ProteinFilterStagesSelectProteins), so it gets no columns at all.
            Assert.Null(study.Value<TargetProtein>("P5", "Max Abundances"));
        }

        [Fact]
        public void CalculatesProteinRatios()
        {
            var study = TestStudy.Run();

            // log2(1.154701) = 0.207519, and MaxAbs equals it, so no other ratio of P1 has a
            // larger absolute log2 fold change.
            Assert.Equal(1.154701, study.Value<TargetProtein>("P1", "Fold change B/A").Value, 4);
            Assert.Equal(0.207519, study.Value<TargetProtein>("P1", "log2(Fold change) B/A").Value, 4);
            Assert.Equal(0.207519, study.Value<TargetProtein>("P1", "MaxAbs log2(Fold change)").Value, 4);
            Assert.Equal(2.230205, study.Value<TargetProtein>("P1", "Mean intensity B/A").Value, 4);
            // P3 lacks A2, so the plain fold change uses only the values present. The imputed fold
            // change adds the 107.5 imputed for A2, and one imputed value out of four (A1, A2, B1,
            // B2) gives the rate 0.25.
            Assert.Equal(1.581139, study.Value<TargetProtein>("P3", "Fold change B/A").Value, 4);
            Assert.Equal(1.524986, study.Value<TargetProtein>("P3", "Fold change (imputed) B/A").Value, 4);
            Assert.Equal(0.608796, study.Value<TargetProtein>("P3", "log2(Fold change (imputed)) B/A").Value, 4);
            Assert.Equal(0.608796, study.Value<TargetProtein>("P3", "MaxAbs log2(Fold change (imputed))").Value, 4);
            Assert.Equal(2.107337, study.Value<TargetProtein>("P3", "Mean intensity (imputed) B/A").Value, 4);
            Assert.Equal(0.25, study.Value<TargetProtein>("P3", "Imputation rate B/A").Value, 4);
            Assert.Null(study.Value<TargetProtein>("P5", "Fold change B/A"));
        }

        [Fact]
        public void CalculatesRatiosForPeptideGroupsPsmsAndIsoformGroups()
        {
            var study = TestStudy.Run();

            // Peptide groups, PSMs and isoform groups get the same ratio columns as proteins; for
            // PEP1, log2 of 4 is 2.
            Assert.Equal(4, study.Value<TargetPeptideGroup>("PEP1", "Fold change B/A").Value, 4);
            Assert.Equal(2, study.Value<TargetPeptideGroup>("PEP1", "log2(Fold change) B/A").Value, 4);
            Assert.Equal(2, study.Value<TargetPeptideSpectrumMatch>("PSM1", "Fold change B/A").Value, 4);
            Assert.Equal(0.5, study.Value<TargetPeptideIsoformGroup>("ISO1", "Fold change B/A").Value, 4);
        }

        [Fact]
        public void WithoutRatiosWarnsAndStillNormalisesAndImputes()
        {
            // An empty ratio list skips only the ratio columns; normalisation, imputation and the
            // Max columns still run.
            var log = TestStudy.RunAndReadLog("", out var study);

            Assert.Contains("WARNING: No ratios defined.", log);
            Assert.Equal(250, study.Value<TargetProtein>("P1", "Normalised Abundances A2").Value, 3);
            Assert.Equal(107.5, study.Value<TargetProtein>("P3", "Imputed Normalised Abundances A2").Value, 3);
            Assert.Equal(250, study.Value<TargetProtein>("P3", "Max Normalised Abundances").Value, 3);
            Assert.DoesNotContain(study.GetColumns<TargetProtein>(), c => c.Name.StartsWith("Fold change"));
        }

        [Theory]
        [InlineData("median intensity", 160, 256)]
        [InlineData("bait per condition", 111.8034, 365.1484)]
        public void NormalisationMethodsScaleByTheirFactors(string method, double expectedA1, double expectedB2)
        {
            // Under each method P1 in A1 differs from the 100 given by sum normalisation; with a
            // raw value of 100, median intensity implies an A1 factor of 1.6.
            var study = TestStudy.Run("NormMethod=" + method);

            Assert.Equal(expectedA1, study.Value<TargetProtein>("P1", "Normalised Abundances A1").Value, 3);
            Assert.Equal(expectedB2, study.Value<TargetProtein>("P1", "Normalised Abundances B2").Value, 3);
        }

        [Fact]
        public void ProteinFilterStagesSelectProteins()
        {
            var study = TestStudy.Run();
            // By default P5 and P6 fail the protein filters. The next run drops the
            // master-protein-only rule and lowers the minimum confidence to Low, and then both
            // pass.
            Assert.Null(study.Value<TargetProtein>("P5", "Normalised Abundances A1"));
            Assert.Null(study.Value<TargetProtein>("P6", "Normalised Abundances A1"));

            study = TestStudy.Run("MasterProteinsOnly=false", "MinimumConfidence=Low");
            Assert.NotNull(study.Value<TargetProtein>("P5", "Normalised Abundances A1"));
            Assert.NotNull(study.Value<TargetProtein>("P6", "Normalised Abundances A1"));

            // The contaminant keeps its values but neither drives the factors (box sums 600, 400,
            // 700, 600, 40) nor the imputed values.
            study = TestStudy.Run("ExcludeContaminants=true");
            // The B1 value fits a factor of median box sum over box sum: the median of 600, 400,
            // 700, 600 and 40 is 600, and 600 / 700 × 100 = 85.714. A2's factor of 600 / 400 = 1.5
            // likewise fits P4's 600 from a raw 400.
            Assert.Equal(600, study.Value<TargetProtein>("P4", "Normalised Abundances A2").Value, 3);
            Assert.Equal(85.714, study.Value<TargetProtein>("P1", "Normalised Abundances B1").Value, 3);
            Assert.Equal(126, study.Value<TargetProtein>("P3", "Imputed Normalised Abundances A2").Value, 3);
        }

        [Fact]
        public void ExcludedWashesKeepTheirValues()
        {
            var study = TestStudy.Run("ExcludeWashes=true");

            // With washes excluded, W1 stays at its raw 10 instead of 200, while A2 still gets its
            // factor of 1.25.
            Assert.Equal(10, study.Value<TargetProtein>("P1", "Normalised Abundances W1").Value, 3);
            Assert.Equal(250, study.Value<TargetProtein>("P1", "Normalised Abundances A2").Value, 3);
        }

        [Fact]
        public void ImputesMissingAbundancesWithMinimum()
        {
            var study = TestStudy.Run("ImputationMethod=min");

            // With minimum imputation, P7's B1 gets 83.333, the same as P1's normalised B1.
            Assert.Equal(100, study.Value<TargetProtein>("P3", "Imputed Normalised Abundances A2").Value, 3);
            Assert.Equal(83.333, study.Value<TargetProtein>("P7", "Imputed Normalised Abundances B1").Value, 3);
        }

        [Fact]
        public void FilterFractionMustBeExceededOnOneSide()
        {
            // PEP2 has one of two values on each side.
            Assert.Null(TestStudy.Run("FilterFraction=0.5").Value<TargetPeptideGroup>("PEP2", "Fold change B/A"));
            // At 0.49, one value of two (0.5) exceeds the fraction, so PEP2 gets a fold change of
            // 1.
            Assert.Equal(1, TestStudy.Run("FilterFraction=0.49").Value<TargetPeptideGroup>("PEP2", "Fold change B/A").Value, 4);
        }

        [Fact]
        public void SideWithoutValuesGivesNoFoldChangeUntilImputed()
        {
            var study = TestStudy.Run();

            // P7 has no value on the B side, so the plain fold change and mean intensity are
            // absent. After imputation, both B values are imputed, which is half of P7's four
            // values and gives the rate 0.5.
            Assert.Null(study.Value<TargetProtein>("P7", "Fold change B/A"));
            Assert.Null(study.Value<TargetProtein>("P7", "Mean intensity B/A"));
            Assert.Equal(1.040833, study.Value<TargetProtein>("P7", "Fold change (imputed) B/A").Value, 4);
            Assert.Equal(2.008691, study.Value<TargetProtein>("P7", "Mean intensity (imputed) B/A").Value, 4);
            Assert.Equal(0.5, study.Value<TargetProtein>("P7", "Imputation rate B/A").Value, 4);
        }
    }
}
