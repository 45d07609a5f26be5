/*
 * Declares three string constants naming normalisation options: sum, median intensity and bait per
 * condition.
 */
namespace GARSANO.NormalisationPlus.Constants
{
    public static class NormalisationMethods
    {
        public const string Sum = "sum";
        public const string MedianIntensity = "median intensity";
        public const string BaitPerCondition = "bait per condition";
    }
}
