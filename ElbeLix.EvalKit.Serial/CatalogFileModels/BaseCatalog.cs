/*
 * Common base for Catalog root documents. Id is ignored by the serializer and must be set in code.
 */
using System.Xml.Serialization;

namespace ElbeLix.EvalKit.Serial.CatalogFileModels {
    [Serializable]
    [XmlRoot("Catalog")]
    public abstract class BaseCatalog {
        [XmlElement("Compatibility")]
        public Compatibility? Compatibility { get; set; }
        [XmlIgnore()]
        public string? Id { get; set; }
    }
}
