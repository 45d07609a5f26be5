/*
 * Formats messages with an "ERROR: " or "WARNING: " prefix after inserting the arguments, so ("Bad
 * {0}", 5) gives "ERROR: Bad 5".
 */
namespace GARSANO.LimmaNode.Utils
{
    public static class TextHelper
    {
        const string ERROR_FORMAT = "ERROR: {0}";
        const string WARNING_FORMAT = "WARNING: {0}";

        public static string CreateError(string text, params object[] args)
        {
            return string.Format(ERROR_FORMAT, string.Format(text, args));
        }

        public static string CreateWarning(string text, params object[] args)
        {
            return string.Format(WARNING_FORMAT, string.Format(text, args));
        }
    }
}
