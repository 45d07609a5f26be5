/*
 * Writes a tab-separated table of normalised protein areas for limma. Save reads every
 * TargetProtein and finds the first protein property whose display name matches the
 * normalised-area pattern. It then looks up the distribution map linked to that property and
 * writes a header of "accession" plus one column per map box, followed by one row per protein.
 * Rows are built lazily and produced only as File.WriteAllLines consumes them.
 */
using System.IO;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Thermo.Magellan.EntityDataFramework;
using GARSANO.LimmaNode.Utils;
using Thermo.PD.EntityDataFramework;
namespace GARSANO.LimmaNode
{
    public static class AreaExporter
    {
        private const string SEPARATOR = "\t";
        private const string IDENTIFIER = "accession";
        private const string NORMALIZED_AREA = "Normalised Area";

        public static void Save(IEntityDataService service, string filename)
        {
            // retrieve all proteins
            var reader = service.CreateEntityItemReader();
            var proteins = reader.ReadAll<TargetProtein>(null, null, null, null).ToList();

            // retrieve normalized area distribution map
            var property = NodeUtils.GetPropertyByPattern<TargetProtein>(service, NORMALIZED_AREA);
            // Without a matching property there is nothing to export, so Save fails before any
            // file is written.
            if(property == null) throw new LimmaNodeException("Normalized area has not been found. Please, use a node child to normalize protein areas and pass normalized data to the LIMMA node.");

            // export all columns
            var map = NodeUtils.GetMapByProperty(service, property);
            // The header leads the sequence so it lands on the first line, and header and rows
            // walk map.Boxes in the same order, which keeps each value under its column.
            var lines = new[] { CreateHeader(map) }.Concat(GetData(property, map, proteins));
            File.WriteAllLines(filename, lines);
        }

        static string CreateLine(IEnumerable<string> columns)
        {
            return string.Join(SEPARATOR, columns);
        }

        static string CreateHeader(DataDistributionMap map)
        {
            string[] columns = new[] { IDENTIFIER }.Concat(map.Boxes.Select(b => b.Name)).ToArray();
            return CreateLine(columns);
        }

        // wide data format is needed by limma
        static IEnumerable<string> GetData(EntityPropertyData property, DataDistributionMap<double> map, IEnumerable<TargetProtein> proteins)
        {
            foreach (TargetProtein protein in proteins)
            {
                DataDistributionValue value = property.Property.GetValue(protein) as DataDistributionValue;
                var data = new[] { protein.Accession }.Concat(GetValues(map, value));
                yield return CreateLine(data);
            }
        }

        /// <summary>
        /// A box with no value yields null, which string.Join writes as an empty field, so a
        /// protein with a value only in the first of three boxes gives its accession, 1.5 and two
        /// empty fields.
        /// </summary>
        static IEnumerable<string> GetValues(DataDistributionMap<double> map, DataDistributionValue value)
        {
            // Written with the invariant culture, so the decimal separator is always a dot, as R
            // expects.
            return map.Boxes.Select(b => map.GetValue(value, b.Position)?.ToString(CultureInfo.InvariantCulture));
        }
    }
}
