/*
 * Builds the PropertyDescription records (unique id, display name and format string) for result
 * columns. Fixed columns are created once as static fields, while per-column variants come from
 * generic factory methods that put a prefix before the source column's display name. Each factory
 * call returns a new instance, and every instance it returns carries the same UniqueId. All of
 * them go through one private helper.
 */
using GARSANO.NormalisationPlus.Model;
using Thermo.Magellan.EntityDataFramework;

namespace GARSANO.NormalisationPlus.Constants
{
    public static class PropertyDescriptions
    {
        /// <summary>
        /// Two-decimal format, so a stored 0.1234 displays as 0.12; the value itself is not scaled
        /// here.
        /// </summary>
        public static readonly PropertyDescription ImputedFractionsCount = CreatePropertyDescription("9C65121C-1203-4D6A-A037-43AF9BDA01E2", "Imputation rate", "0.00");

        /// <summary>
        /// The three fold-change descriptions use three decimals, and each has an imputed
        /// counterpart below with its own UniqueId.
        /// </summary>
        public static readonly PropertyDescription FoldChange = CreatePropertyDescription("A4954E89-D6BE-4E85-8459-847D23D47088", "Fold change", "0.000");
        public static readonly PropertyDescription MaxAbsLog2FoldChange = CreatePropertyDescription("EE63900F-D836-40F3-8822-B3F4EF61F667", "MaxAbs log2(Fold change)", "0.000");
        public static readonly PropertyDescription FoldChangeLog = CreatePropertyDescription("DD78BB46-B3E9-464B-8292-CF870AC45064", "log2(Fold change)", "0.000");

        public static readonly PropertyDescription FoldChangeImputed = CreatePropertyDescription("316C9A14-BA65-407F-B448-FB392E1E4DF8", "Fold change (imputed)", "0.000");
        public static readonly PropertyDescription MaxAbsLog2FoldChangeImputed = CreatePropertyDescription("17CF0537-5DF3-4188-8CF0-AF18F078DF7F", "MaxAbs log2(Fold change (imputed))", "0.000");
        public static readonly PropertyDescription FoldChangeImputedLog = CreatePropertyDescription("05ED6B58-AB59-46B5-95E9-EC5892A9BA29", "log2(Fold change (imputed))", "0.000");

        public static readonly PropertyDescription MeanIntensity = CreatePropertyDescription("F94FDDBC-7583-4C1B-BA50-CFB3FC68CC59", "Mean intensity", "0.00");
        public static readonly PropertyDescription MeanIntensityImputed = CreatePropertyDescription("5D4327B0-A029-44BA-9448-A760CFED7AC7", "Mean intensity (imputed)", "0.00");

        /// <summary>
        /// The display name comes from the source column, so a column shown as Abundance yields
        /// Normalised Abundance. The format 0.00e0 shows 12345 as 1.23e4.
        /// </summary>
        public static PropertyDescription CreateNormalisedAreas<T>(ColumnContext<T> context) where T : class =>
            CreatePropertyDescription("0BFCD022-BD72-458C-A416-5A60A3F80717", $"Normalised {context.Property.PropertyDescription.DisplayName}", "0.00e0");
        public static PropertyDescription CreateImputedAreas<T>(ColumnContext<T> context) where T : class =>
            CreatePropertyDescription("FB01A4D5-69A1-4A90-B6F4-32761017BD96", $"Imputed {context.Property.PropertyDescription.DisplayName}", "0.00e0");

        /// <summary>
        /// The three Max factories give the same display name for the same column and differ only
        /// in UniqueId, which is what tells them apart.
        /// </summary>
        public static PropertyDescription CreateMaxNormalisedAreas<T>(ColumnContext<T> context) where T : class =>
            CreatePropertyDescription("8A751779-72AC-4904-928E-BB8C4749361B", $"Max {context.Property.PropertyDescription.DisplayName}", "0.00e0");
        public static PropertyDescription CreateMaxImputedAreas<T>(ColumnContext<T> context) where T : class =>
            CreatePropertyDescription("F3FAD74B-168D-4DC8-AB68-79A5E43DA770", $"Max {context.Property.PropertyDescription.DisplayName}", "0.00e0");

        public static PropertyDescription CreateMaxQuanAreas<T>(ColumnContext<T> context) where T : class =>
            CreatePropertyDescription("31AED192-47F0-4DD5-BF6E-1D770A8220CB", $"Max {context.Property.PropertyDescription.DisplayName}", "0.00e0");

        /// <summary>
        /// Only UniqueId, DisplayName and FormatString are set; other PropertyDescription members
        /// keep their defaults.
        /// </summary>
        private static PropertyDescription CreatePropertyDescription(string guid, string displayName, string format) => new PropertyDescription
        {
            UniqueId = guid,
            DisplayName = displayName,
            FormatString = format
        };
    }
}
