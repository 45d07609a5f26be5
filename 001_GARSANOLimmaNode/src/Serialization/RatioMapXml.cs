/*
 * XML root for ratios: it is serialized as a ratios element with one ratio element per entry and
 * no wrapper around them, and XmlSerializer needs the parameterless constructor.
 */
using System.Collections.Generic;
using System.Xml.Serialization;

namespace GARSANO.LimmaNode.Serialization
{
    [XmlType("ratios")]
    public class RatioMapXml
    {
        [XmlElement("ratio")]
        public List<RatioXml> Ratios { get; set; }

        public RatioMapXml()
        {
            Ratios = new List<RatioXml>();
        }

        public RatioMapXml(IEnumerable<RatioXml> ratios)
        {
            Ratios = new List<RatioXml>(ratios);
        }
    }
}
