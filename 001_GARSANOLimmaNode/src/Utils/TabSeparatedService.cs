/*
 * Exchanges protein data with an outside analysis through tab-separated files. Write finds the
 * distribution map that matches the accessor's special value type. It writes a header row and then
 * one row per protein, holding an X-prefixed id and one column per box. It returns the box names
 * mapped to their SampleN headers. Read parses a result file whose first column carries the same
 * X-prefixed id and yields one result per line lazily, so the file stays open until enumeration
 * ends.
 */
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using GARSANO.LimmaNode.Data;
using Thermo.Magellan.EntityDataFramework;
using Thermo.PD.EntityDataFramework;


namespace GARSANO.LimmaNode.Utils
{
    public class TabSeparatedService
    {
        private const string Separator = "\t";
        /// <summary>
        /// Read strips exactly this many characters from the first field to get the numeric id
        /// back.
        /// </summary>
        private const string Prefix = "X";

        private readonly IEntityDataService entityDataService;

        public TabSeparatedService(IEntityDataService entityDataService)
        {
            this.entityDataService = entityDataService;
        }

        public Dictionary<string, string> Write(string fileName, PropertyAccessor accessor, IEnumerable<TargetProtein> proteins)
        {
            var maps =
                from m in entityDataService.ReportFile.DataDistributionMaps
                where m.Id == accessor.SpecialValueTypeId
                select m;
            // If no map has the accessor's special value type id, or the map is not over double,
            // map is null and the Boxes access below throws.
            var map = maps.FirstOrDefault() as DataDistributionMap<double>;
            // ToDictionary throws if two boxes share a name. Headers use box positions, so a box
            // at position 3 gets the header Sample3.
            var sampleHeaders =
                map.Boxes.ToDictionary(b => b.Name, b => $"Sample{b.Position}");

            using (var tw = new StreamWriter(fileName))
            {
                // Header columns come from sampleHeaders.Values and row columns from map.Boxes;
                // both are built from the same box sequence.
                var headerLine = new[] { "accession" }.Concat(sampleHeaders.Values);
                Write(tw, headerLine);
                foreach (var protein in proteins)
                {
                    // A UniqueSequenceID of 42 is written as X42, and Read turns it back into 42.
                    var id = $"{Prefix}{protein.UniqueSequenceID}";
                    var distribution = accessor.GetValue(protein) as DataDistributionValue;
                    var values = map.Boxes.Select(b => map.GetValue(distribution, b.Position));
                    // Missing values become empty fields so every row keeps one column per sample
                    // box; numbers are written with a dot as the decimal separator.
                    Write(tw, new[] { id }.Concat(values.Select(v => v?.ToString(CultureInfo.InvariantCulture) ?? string.Empty)));
                }
            }

            return sampleHeaders;
        }

        private void Write(TextWriter writer, IEnumerable<string> values)
        { 
            var line = string.Join(Separator, values);
            writer.WriteLine(line);
        }

        public IEnumerable<LimmaResult> Read(string fileName)
        {
            using (var tr = new StreamReader(fileName))
            {
                // The first line is a header. If it has fewer than four fields, the file yields no
                // results. If the file is empty, ReadLine returns null and Split throws.
                if (Read(tr).Length < 4)
                {
                    yield break;
                }

                while (tr.EndOfStream == false)
                {
                    // Every later line needs at least four fields, or the indexing below throws.
                    var values = Read(tr);

                    // Throws if the text after the prefix is not a whole number.
                    var id = long.Parse(values[0].Substring(Prefix.Length));
                    var pValue = GetDouble(values[1]);
                    var pValueAdjusted = GetDouble(values[2]);
                    var significance = GetDouble(values[3]);

                    yield return new LimmaResult(id, pValue, pValueAdjusted, significance);
                }
            }
        }

        private string[] Read(TextReader reader)
        {
            return reader.ReadLine().Split(new[] { Separator }, System.StringSplitOptions.None);
        }

        private double? GetDouble(string text)
        {
            // Unparseable or empty fields yield null instead of throwing; parsing uses the invariant
            // culture, as R writes a dot as the decimal separator.
            if (double.TryParse(text, NumberStyles.Float | NumberStyles.AllowThousands, CultureInfo.InvariantCulture, out var value))
            {
                return value;
            }

            return null;
        }
    }
}
