using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;


namespace GARSANO.LimmaNode.Utils
{
    /// <summary>
    /// Extension helpers for writing and reading single tab-separated lines on text writers and
    /// readers.
    /// </summary>
    public static class IOExtensions
    {
        private const string TabSeparator = "\t";

        public static void WriteTabSeparatedLine(this TextWriter writer, IEnumerable<object> values)
        {
            // Numbers are written with the invariant culture, so R reads a dot as the decimal
            // separator.
            var line = string.Join(TabSeparator, values.Select(v => Convert.ToString(v, CultureInfo.InvariantCulture)));
            writer.WriteLine(line);
        }

        public static string[] ReadTabSeparatedLine(this TextReader reader)
        {
            // Splits on the tab character only; empty fields between adjacent tabs are kept, so
            // column positions stay stable.
            return reader.ReadLine().Split(TabSeparator.First());
        }
    }
}
