/*
 * Maps one XML ratio element: its name attribute plus numerator and denominator lists of sample
 * elements. Key is excluded from XML, so it must be set in code after deserialising.
 */
using System.Collections.Generic;
using System.Xml.Serialization;


namespace GARSANO.LimmaNode.Data
{
    [XmlType("ratio")]
    public class Ratio
    {
        [XmlIgnore]
        public string Key { get; set; }

        [XmlAttribute("name")]
        public string Name { get; set; }

        [XmlArray("numerator")]
        [XmlArrayItem("sample")]
        public List<string> Numerators { get; set; }

        [XmlArray("denominator")]
        [XmlArrayItem("sample")]
        public List<string> Denominators { get; set; }
    }
}
