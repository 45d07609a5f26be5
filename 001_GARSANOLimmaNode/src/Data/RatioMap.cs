/*
 * Root ratios element whose ratio children deserialise straight into the Ratios list, with no
 * wrapping element.
 */
using System.Collections.Generic;
using System.Xml.Serialization;

namespace GARSANO.LimmaNode.Data
{
    [XmlType("ratios")]
    public class RatioMap
    {
        [XmlElement("ratio")]
        public List<Ratio> Ratios { get; set; }
    }
}
