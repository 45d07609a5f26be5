/*
 * Defines eight fixed property descriptions for result columns, four for normalised data and four
 * for imputed data. Each pairs a display name and a number format with a constant GUID. All fields
 * are built once, when the class is first used, through one helper that stores the GUID through
 * the SetGuid extension, so HasGuid with the same string matches them.
 */
using Thermo.Magellan.EntityDataFramework;
using GARSANO.LimmaNode.Utils;

namespace GARSANO.LimmaNode.Constants
{
    public static class PropertyDescriptions
    {
        /// <summary>
        /// "0.00e0" shows a value in scientific notation with two decimals, and "0" shows it
        /// rounded to a whole number.
        /// </summary>
        private static PropertyDescription CreateDescription(string guid, string displayName, string format)
        {
            var description = new PropertyDescription()
            {
                DisplayName = displayName,
                FormatString = format
            };
            description.SetGuid(guid);

            return description;
        }

        /// <summary>
        /// Changing a GUID string here gives the description a different UniqueId, so any HasGuid
        /// comparison against the old string stops matching.
        /// </summary>
        public static readonly PropertyDescription PValueNormalised
            = CreateDescription("2877EE7C-5F6F-42D8-9594-78A30E21FB6C", "p-Value (normalised)", "0.00e0");
        public static readonly PropertyDescription MinPValueNormalised
            = CreateDescription("8F1F71BA-1E5F-4E6C-A6F3-1EDAB2A599CD", "min p-Value (normalised)", "0.00e0");
        public static readonly PropertyDescription PValueNormalisedAdjusted
            = CreateDescription("FC4E5503-8046-41EA-BD3C-E356D6371FCE", "Adjusted p-Value (normalised)", "0.00e0");
        public static readonly PropertyDescription SignificanceNormalized
            = CreateDescription("792580CA-1C7F-43C4-8638-10B3413875AD", "Significance (normalised)", "0");
        public static readonly PropertyDescription PValueImputed
            = CreateDescription("938408DA-A468-481B-92FE-9044CC0609FD", "p-Value (imputed)", "0.00e0");
        public static readonly PropertyDescription MinPValueImputed
            = CreateDescription("B30751BC-4DDD-482B-ADE5-89F9546A2381", "min p-Value (imputed)", "0.00e0");
        public static readonly PropertyDescription PValueImputedAdjusted
            = CreateDescription("E8AEB35F-E310-4BA0-9553-BCC46CF635C0", "Adjusted p-Value (imputed)", "0.00e0");
        public static readonly PropertyDescription SignificanceImputed
            = CreateDescription("FC092B3E-A626-4876-A776-17FF8AD5B7B1", "Significance (imputed)", "0");
    }
}
