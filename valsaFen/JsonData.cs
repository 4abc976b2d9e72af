/*
 * Plain property bag that JsonFile fills from the packet's JSON descriptor; keys match these names
 * case-insensitively.
 */
namespace valsaFen
{
    public class JsonData
    {
        public string Interface { get; set; }
        public string deviceID { get; set; }
        public string filename { get; set; }
        public string hardware_min { get; set; }
        public string hardware_max { get; set; }
        public string app_version { get; set; }
        public string app_date { get; set; }
        public string checksum { get; set; }
    }
}
