/*
 * Holds a single URI string constant, named Normalised, for reuse.
 */
namespace GARSANO.NormalisationPlus.Constants
{
    public static class DataTypeAttributes
    {
        public const string Normalised = "http://thermo.magellan.com/owl/DataTypes/Normalised";
    }
}
