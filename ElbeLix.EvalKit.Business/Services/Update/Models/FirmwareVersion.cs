/*
 * Holds one firmware update entry read from JSON, with the hardware range, app version, target
 * interface, device, file name and checksum. The string setters for the hardware bounds and app
 * version also parse the text into System.Version values, which are kept out of JSON and used for
 * ordered comparison.
 */
using System;
using System.Text.Json.Serialization;

namespace ElbeLix.EvalKit.Business.Services.Update.Models
{
    /// <summary>
    /// Firmware version class. Describes one available firmware
    /// update for the connected evalboard
    /// </summary>
    public class FirmwareVersion
    {
        private string hwMin;
        private string hwMax;
        private string appVersion;

        [JsonPropertyName("hardware_min")]
        public string HardwareMin
        {
            get
            {
                return this.hwMin;
            }
            set
            {
                this.hwMin = value;
                // new Version needs two to four numeric parts: "1.2" gives Major 1, Minor 2, Build
                // -1, while null, "1" or "1.x" make this setter throw.
                this.HardwareMinVersion = new Version(value);
            }
        }

        [JsonPropertyName("hardware_max")]
        public string HardwareMax
        {
            get
            {
                return this.hwMax;
            }
            set
            {
                this.hwMax = value;
                this.HardwareMaxVersion = new Version(value);
            }
        }

        /// <summary>
        /// Setting this directly does not change HardwareMin, so the string and the parsed value
        /// can differ.
        /// </summary>
        [JsonIgnore]
        public Version HardwareMinVersion { get; set; }

        [JsonIgnore]
        public Version HardwareMaxVersion { get; set; }

        [JsonPropertyName("app_version")]
        public string AppVersionString
        {
            get
            {
                return this.appVersion;
            }
            set
            {
                this.appVersion = value;
                this.AppVersion = new Version(value);
            }
        }

        [JsonIgnore]
        public Version AppVersion { get; set; }

        [JsonPropertyName("interface")]
        public string Interface { get; set; }

        [JsonPropertyName("deviceID")]
        public string DeviceId { get; set; }

        [JsonPropertyName("filename")]
        public string Filename { get; set; }

        [JsonPropertyName("checksum")]
        public string Checksum { get; set; }

        /// <summary>
        /// Kept out of JSON, so it is never filled by deserialization.
        /// </summary>
        [JsonIgnore]
        public string ZipFilename { get; set; }
    }
}
