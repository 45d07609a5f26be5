/*
 * GUID strings for area and fold-change properties, in plain and imputed forms, kept as
 * compile-time constants for comparison with a property's UniqueId.
 */
namespace GARSANO.LimmaNode.Constants
{
    public static class PropertyGuids
    {
        public const string NormalisedArea = "0BFCD022-BD72-458C-A416-5A60A3F80717";
        public const string ImputedArea = "FB01A4D5-69A1-4A90-B6F4-32761017BD96";
        public const string FoldChange = "A4954E89-D6BE-4E85-8459-847D23D47088";
        public const string ImputedFoldChange = "316C9A14-BA65-407F-B448-FB392E1E4DF8";
    }
}
