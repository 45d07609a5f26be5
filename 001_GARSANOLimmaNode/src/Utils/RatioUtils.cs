/*
 * Saves the quantification ratios of a grouping as XML. Each ratio keeps its name plus the sample
 * names of its numerator and denominator groups, in the grouping's order. The resulting
 * RatioMapXml is written through SerializationUtils.
 */
using System.Collections.Generic;
using System.Linq;
using Thermo.Magellan.StudyManagement.DataObjects;
using GARSANO.LimmaNode.Serialization;

namespace GARSANO.LimmaNode.Utils
{
    public class RatioUtils
    {
        public static void Save(string filename, GroupingAndQuantificationAnalysisDefinitionExtension grouping)
        {
            RatioMapXml map = Create(grouping.QuanRatios);
            SerializationUtils.Save<RatioMapXml>(filename, map);
        }

        private static RatioMapXml Create(IEnumerable<QuanRatio> ratios)
        {
            return new RatioMapXml()
            {
                Ratios = ratios.Select(r => new RatioXml()
                {
                    Name = r.RatioName,
                    Numerator = GetSampleNames(r.Numerator),
                    Denominator = GetSampleNames(r.Denominator),
                }).ToList()
            };
        }

        private static List<string> GetSampleNames(SampleGroup sg)
        {
            return sg.Samples.Select(s => s.SampleName).ToList();
        }
    }
}
