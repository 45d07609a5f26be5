/*
 * Decides which data distribution boxes to keep by checking the study's samples. When washes are
 * excluded, a box is rejected if a sample with the same name has any factor value matching the
 * wash pattern, ignoring case. Otherwise every box passes.
 */
using System.Linq;
using System.Text.RegularExpressions;
using Thermo.Magellan.BL.Processing.Interfaces;
using Thermo.Magellan.EntityDataFramework;
using Thermo.Magellan.StudyManagement.DataObjects;

namespace GARSANO.NormalisationPlus.Filters
{
    public class BoxFilter
    {
        private readonly StudyDefinition studyDefinition;
        private readonly Regex regex;

        public BoxFilter(ProcessingServices processingServices, bool excludeWashes, string washPattern)
        {
            this.studyDefinition = processingServices.CurrentWorkflow.GetWorkflow().AnalysisDefinition.StudyDefinition;
            if (excludeWashes)
            {
                this.regex = new Regex(washPattern, RegexOptions.Compiled | RegexOptions.IgnoreCase);
            }
        }
        public bool IsMatch(DataDistributionBox box)
        {
            // A box with no sample of the same name is kept, because Any then yields false.
            if (this.regex != null
                && this.studyDefinition.Samples.Any(s => s.Name == box.Name && s.FactorValues.Any(v => this.regex.IsMatch(v.OptionValue.ValueString))))
                return false;
            return true;
        }
    }
}
