/*
 * Maps an emitter article of a catalog XML file: the nominal and maximum power each come as text
 * with a unit attribute, kept as strings, and EmitterCatalog holds one such article in its Article
 * element.
 */
using System.Xml.Serialization;

namespace ElbeLix.EvalKit.Serial.CatalogFileModels {
    public class Emitter : Article {
        [XmlElement("Nominalpower")]
        public Power? Nominalpower { get; set; }
        [XmlElement("Maximumpower")]
        public Power? Maximumpower { get; set; }
    }

    /// <summary>
    /// A power with its unit, e.g. &lt;Nominalpower unit="mW"&gt;300&lt;/Nominalpower&gt;.
    /// </summary>
    public class Power {
        [XmlAttribute("unit")]
        public string? Unit { get; set; }
        [XmlText]
        public string? Value { get; set; }
    }

    public class EmitterCatalog : BaseCatalog {
        [XmlElement("Article")]
        public Emitter? Article { get; set; }
    }
}
