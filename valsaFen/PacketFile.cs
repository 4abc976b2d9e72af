/*
 * Opens a '.cpf' packet as a ZIP archive, extracts its JSON descriptor and HEX image into a temp/
 * folder, and loads both. Parse runs the whole path: it checks the name, extracts the entries,
 * closes the archive, then calls JsonFile.Read and HexFile.Read on the extracted copies. The
 * HexFile, JsonFile and JsonData properties are null until Parse has run.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;

namespace valsaFen
{
    internal class PacketFile
    {
        public static string fileExtention { get; internal set; } = ".cpf";
        public static string tempDictionary { get; internal set; } = tempDir;
        private const string tempDir = "temp/";
        private string _packetFileName;
        private string _hexFileName;
        private string _jsonFileName;
        private string _xmlFileName;


        private ZipArchive _packetFile;
        private HexFile _hexFile;
        private JsonFile _jsonFile;
        private Dictionary<string, string> _data;

        public HexFile HexFile { get { return _hexFile; } }
        public JsonFile JsonFile { get { return _jsonFile; } }
        public JsonData JsonData { get { return _jsonFile.JsonData; } }

        public PacketFile(string packetFileName)
        {
            _packetFileName = packetFileName;
        }

        public string Parse()
        {
            if (_packetFileName == null) throw new NullReferenceException("String in constructor is NULL");
            int i = _packetFileName.LastIndexOf('.');
            // A name without a dot yields an empty extension and fails the check below; the
            // comparison is case-sensitive.
            string ext = i < 0 ? string.Empty : _packetFileName.Substring(i, _packetFileName.Length - i);
            if (ext.Equals(fileExtention))
            {
                if (File.Exists(_packetFileName))
                {
                    System.Diagnostics.Debug.WriteLine("Pack-File: " + _packetFileName);
                    _packetFile = System.IO.Compression.ZipFile.OpenRead(_packetFileName);
                    // temp/ is relative to the current working directory; CreateDirectory does
                    // nothing if it already exists.
                    Directory.CreateDirectory(tempDir);              
                    foreach (ZipArchiveEntry entry in _packetFile.Entries)
                    {
                        // Entries are matched by the end of their names and written under their
                        // bare names, so when several match, the last one in the archive wins.
                        if (entry.FullName.EndsWith(".json"))
                        {
                            string filename = tempDir + entry.Name;
                            System.Diagnostics.Debug.WriteLine("JSON-File: " + filename);
                            entry.ExtractToFile(filename,true);
                            _jsonFileName = filename;
                            _jsonFile = new JsonFile(_jsonFileName);
                        }
                        if (entry.FullName.EndsWith(".hex"))
                        {
                            string filename = tempDir + entry.Name;
                            System.Diagnostics.Debug.WriteLine("Hex-File: " + filename);
                            entry.ExtractToFile(filename, true);
                            _hexFileName = filename;
                            _hexFile = new HexFile(filename);
                        }
                    }
                    // The archive closes before reading because both readers use the extracted
                    // files; a packet without a .json or .hex entry leaves that field null, so the
                    // next lines throw NullReferenceException.
                    _packetFile.Dispose();
                    _data = _jsonFile.Read();
                    _hexFile.Read();                  
                }
                else
                {
                    throw new FileNotFoundException("File not found", _packetFileName);
                }
            }
            else
            {
                throw new FormatException("Wrong packet file extention (" + fileExtention+")");
            }
            // Returns the path of the extracted HEX copy under temp/.
            return _hexFileName; 
        }
    }
}
