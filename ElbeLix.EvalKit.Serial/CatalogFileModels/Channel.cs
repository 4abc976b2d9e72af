/*
 * XML model of one detector channel, read entirely from the attributes of a Channel element. Every
 * value stays a string, and nothing here parses or checks it.
 */
using System.Xml.Serialization;

namespace ElbeLix.EvalKit.Serial.CatalogFileModels {
    public class Channel {
        [XmlAttribute("num")]
        public string? Num { get; set; }
        [XmlAttribute("unit")]
        public string? Unit { get; set; }
        [XmlAttribute("cwl")]
        public string? CWL { get; set; }
        [XmlAttribute("hw")]
        public string? HW { get; set; }
        [XmlAttribute("name")]
        public string? Name { get; set; }
    }
}
