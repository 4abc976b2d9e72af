/*
 * XML model of a catalog article: the Name child element fills MarketingName, while the name
 * attribute fills Name.
 */
using System.Xml.Serialization;

namespace ElbeLix.EvalKit.Serial.CatalogFileModels {
    [XmlInclude(typeof(Emitter))]
    [XmlInclude(typeof(Detector))]
    public class Article {
        [XmlElement("Name")]
        public string? MarketingName { get; set; }
        [XmlAttribute("name")]
        public string? Name { get; set; }
        [XmlElement("Fill")]
        public string? Fill { get; set; }
    }
}
