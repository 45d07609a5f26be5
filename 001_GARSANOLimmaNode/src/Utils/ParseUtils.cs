/*
 * Parses optional numbers from text: null or blank text means a missing value and gives null,
 * while text that does not parse throws ParseUtilsException with an "ERROR: " prefixed message.
 */
using System;
using System.Runtime.Serialization;
using System.Globalization;

namespace GARSANO.LimmaNode.Utils
{
    public static class ParseUtils
    {
        public static double? ToNullableDouble(string text)
        {
            if (string.IsNullOrWhiteSpace(text))
            {
                return null;
            }
            else
            {
                double number;
                // NumberStyles.Any with the invariant culture accepts exponents and thousands
                // separators, so "1e3" gives 1000 and "1,5" gives 15.
                if (double.TryParse(text, NumberStyles.Any, CultureInfo.InvariantCulture, out number))
                {
                    return number;
                }
                else
                {
                    throw new ParseUtilsException(TextHelper.CreateError("Cannot parse \"{0}\" to double.", text));
                }
            }
        }
    }

    [Serializable]
    public class ParseUtilsException : Exception
    {
        public ParseUtilsException() { }
        public ParseUtilsException(string message) : base(message) { }
        public ParseUtilsException(string message, Exception inner) : base(message, inner) { }
        protected ParseUtilsException(SerializationInfo info, StreamingContext context) : base(info, context) { }
    }
}
