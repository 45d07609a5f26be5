/*
 * Declares two string constants naming imputation options: min and 5 percentile.
 */
namespace GARSANO.NormalisationPlus.Constants
{
    public static class ImputationMethods
    {
        public const string Min = "min";
        public const string Percentiles = "5 percentile";
    }
}
