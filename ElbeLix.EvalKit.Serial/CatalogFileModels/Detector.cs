/*
 * Detector article model with a channel list, code and technology, plus the catalog root that
 * holds exactly one such detector.
 */
using System.Xml.Serialization;

namespace ElbeLix.EvalKit.Serial.CatalogFileModels {
    public class Detector : Article {
        /// <summary>
        /// With IsNullable set, a null list or a null channel is written as an xsi:nil element
        /// instead of being left out.
        /// </summary>
        [XmlArray("Channels", IsNullable = true)]
        [XmlArrayItem("Channel", IsNullable = true)]
        public List<Channel>? Channels { get; set; }
        [XmlElement("Code")]
        public string? Code { get; set; }
        [XmlElement("Technology")]
        public string? Technology { get; set; }
    }

    public class DetectorCatalog : BaseCatalog {
        [XmlElement("Article")]
        public Detector? Article { get; set; }
    }
}
