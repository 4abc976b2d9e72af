/*
 * Holds a catalog's Compatibility block: device, hardware, firmware and main unit, each taken from
 * the text of its child element as an unchecked string.
 */
using System.Xml.Serialization;

namespace ElbeLix.EvalKit.Serial.CatalogFileModels {
    public class Compatibility {
        [XmlElement("DeviceID")]
        public string? DeviceID { get; set; }
        [XmlElement("Hardware")]
        public string? Hardware { get; set; }
        [XmlElement("Firmware")]
        public string? Firmware { get; set; }
        [XmlElement("MainUnit")]
        public string? MainUnit { get; set; }
    }
}
