/*
 * Reads a JSON descriptor file into a JsonData object and formats it for display. Read checks the
 * path, requires a '.json' extension and an existing file, then deserializes with case-insensitive
 * property names. The result is exposed through the JsonData property, not through Read's return
 * value, which is null on every path that returns.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Json;
using System.Text;

namespace valsaFen
{
    internal class JsonFile
    {
        private const string fileExtention = ".json";
        private string _jsonFileName;
        private JsonData _jdata;
        private Dictionary<string, string> _data;

        public JsonFile(string jsonFileName)
        {
            _jsonFileName = jsonFileName;
        }

        public JsonData JsonData {
            get { return _jdata; }
        }
        public Dictionary<string,string> Read()
        {
            _data = new Dictionary<string, string>();
            if (_jsonFileName != null)
            {
                // A name without a dot gives i = -1, and Substring then throws
                // ArgumentOutOfRangeException; the extension match is case-sensitive.
                int i = _jsonFileName.LastIndexOf('.');
                string ext = _jsonFileName.Substring(i, _jsonFileName.Length - i);
                if (ext.Equals(fileExtention))
                {
                    // A wrong extension or a missing file returns without error and leaves
                    // JsonData unchanged, null if no earlier Read succeeded.
                    if (File.Exists(_jsonFileName))
                    {
                        string jsonString = File.ReadAllText(_jsonFileName);
                        JsonSerializerOptions options = new JsonSerializerOptions(){
                            PropertyNameCaseInsensitive = true
                        };
                        _jdata = JsonSerializer.Deserialize<JsonData>(jsonString, options);
                    }
                }
            }
            else
            {
                throw new NullReferenceException("String in constructor is NULL");
            }
            return null;
        }

        /// <summary>
        /// Needs a successful Read first, since every line dereferences _jdata.
        /// </summary>
        public override string ToString()
        {
            StringBuilder sb = new StringBuilder();
            sb.AppendLine("Interface: \t" + _jdata.Interface);
            sb.AppendLine("DeviceID: \t" + _jdata.deviceID);
            sb.AppendLine("FileName: \t" + _jdata.filename);
            sb.AppendLine("Hardware: \t" + _jdata.hardware_min +" - " + _jdata.hardware_max);
            sb.AppendLine("App-Version: \t" + _jdata.app_version);
            sb.AppendLine("App-Date: \t" + _jdata.app_date);
            sb.AppendLine("Checksum: \t" + _jdata.checksum);

            return sb.ToString();
        }
    }
}
