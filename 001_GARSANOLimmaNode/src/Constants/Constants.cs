/*
 * Named string constants shared by the node: its identifier GUIDs, the imputation method labels,
 * and the fixed names of the R script, the R function, the ratio map, area and result files, and
 * the result column.
 */
namespace GARSANO.LimmaNode.Constants
{
    public static class Guids
    {
        public const string LIMMA_NODE = "32945975-2D70-4AF5-B33F-8C9932D7A8C4";
        public const string OPENFOLDER_EDITOR = "5BF5DD2E-3F0F-4013-A297-2FFB3567AD01";
    }

    public static class ImputationMethods
    {
        public const string MIN = "min";
        public const string PERCENTILE5 = "5 percentile";
    }

    public static class ParameterValues
    {
        public const string SCRIPT_FILENAME = "limma.R";
        public const string FUNCTION_NAME = "limma";
        public const string RATIOMAP_FILENAME = "ratio_map.xml";
        public const string AREAS_FILENAME = "protein_areas.tsv";
        public const string RESULT_FILENAME = "limma_result.tsv";
        public const string COLUMN_NAME = "LIMMA results";
    }
}
