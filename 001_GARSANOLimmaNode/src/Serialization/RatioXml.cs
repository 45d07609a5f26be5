/*
 * One ratio in the XML map: its name is an attribute, and the numerator and denominator are each
 * an element listing sample children.
 */
using System.Collections.Generic;
using System.Xml.Serialization;

namespace GARSANO.LimmaNode.Serialization
{
    [XmlType("ratio")]
    public class RatioXml
    {
        [XmlAttribute("name")]
        public string Name { get; set; }

        [XmlArray("numerator"), XmlArrayItem("sample")]
        public List<string> Numerator { get; set; }

        [XmlArray("denominator"), XmlArrayItem("sample")]
        public List<string> Denominator { get; set; }
    }
}
