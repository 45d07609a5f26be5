/*
 * Screens target proteins at three nested levels. Value assignment requires master status when
 * masterOnly is set, and, when a confidence property exists, a confidence at least the given
 * minimum. Imputation adds the exclusion of contaminants, and normalisation adds the accession
 * list. Each level calls the next looser one, so a protein passing normalisation also passes the
 * other two. Property accessors and the confidence map are resolved once in the constructor.
 */
using System.Collections.Generic;
using System.Linq;
using Thermo.Magellan.EntityDataFramework;
using Thermo.Magellan.Proteomics;
using Thermo.PD.EntityDataFramework;

namespace GARSANO.NormalisationPlus.Filters
{
    public class ProteinFilter
    {
        private readonly bool masterOnly;
        private readonly PropertyAccessor<TargetProtein> masterProperty;

        private readonly bool confidentOnly;
        private readonly MatchConfidence minimumConfidence;
        private readonly DataDistributionMapPropertyAccessor<TargetProtein, int> confidenceProperty;

        private readonly bool accessionsOnly;
        private readonly HashSet<string> accessionSet;

        private readonly bool excludeContaminants;
        private readonly PropertyAccessor<TargetProtein> contaminantProperty;
        private const string ContaminantPropertyName = "Contaminant";

        public ProteinFilter(IEntityDataService entityDataService, bool masterOnly, MatchConfidence minimumConfidence, IEnumerable<string> accessions, bool excludeContaminants)
        {
            this.masterOnly = masterOnly;
            // First throws if the master-protein property is absent, so construction fails instead
            // of filtering.
            this.masterProperty = entityDataService.GetProperties<TargetProtein>("ResultItemDataPurpose/IsMasterProtein").First();

            this.minimumConfidence = minimumConfidence;
            // Confidence filtering turns on whenever this property exists; without it,
            // confidentOnly stays false and the minimum is ignored.
            var confidenceAccessor = entityDataService.GetProperties<TargetProtein>("ResultItemDataPurpose/ProteinConfidence").FirstOrDefault();
            if (confidenceAccessor != null)
            {
                var map = entityDataService.ReportFile.DataDistributionMaps.First(m => m.Id == confidenceAccessor.SpecialValueTypeId) as DataDistributionMap<int>;
                this.confidenceProperty = new DataDistributionMapPropertyAccessor<TargetProtein, int>(confidenceAccessor, map, 1);
                this.confidentOnly = true;
            }

            this.accessionSet = new HashSet<string>(accessions);
            // An empty accession list turns accession filtering off instead of rejecting every
            // protein.
            this.accessionsOnly = this.accessionSet.Any();

            this.excludeContaminants = excludeContaminants;
            // Found by name; if there is no Contaminant column, the accessor is null and
            // IsContaminant returns false.
            this.contaminantProperty = entityDataService.GetProperties<TargetProtein>(null).FirstOrDefault(p => p.Name == ContaminantPropertyName);
        }

        public bool ConsiderForValueAssignment(TargetProtein protein)
        {
            if (this.masterOnly && !this.IsMaster(protein))
            {
                return false;
            }
            if (this.confidentOnly && !this.IsConfident(protein))
            {
                return false;
            }
            return true;
        }

        public bool ConsiderForNormalisation(TargetProtein protein)
        {
            if (this.accessionsOnly && !this.CheckAccession(protein))
            {
                return false;
            }
            return this.ConsiderForImputation(protein);
        }

        public bool ConsiderForImputation(TargetProtein protein)
        {
            if (this.excludeContaminants && this.IsContaminant(protein))
            {
                return false;
            }
            return this.ConsiderForValueAssignment(protein);
        }

        private bool IsMaster(TargetProtein protein) => this.masterProperty.GetValue(protein) is MasterProteinAssessment a && a == MasterProteinAssessment.IsMasterProtein;
        /// <summary>
        /// Compares against the enum's integer value, so higher MatchConfidence values count as
        /// more confident.
        /// </summary>
        private bool IsConfident(TargetProtein protein) => this.confidenceProperty.GetValue(protein) >= (int)this.minimumConfidence;
        /// <summary>
        /// Accession text may hold several accessions separated by newlines, and a match on any one
        /// is enough, e.g. P1\nP2 passes when P2 is listed.
        /// </summary>
        private bool CheckAccession(TargetProtein protein) => protein.Accession.Split('\n').Any(this.accessionSet.Contains);
        private bool IsContaminant(TargetProtein protein) => (this.contaminantProperty?.GetValue(protein) as bool? ?? false);
    }
}
