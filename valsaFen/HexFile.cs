/*
 * Loads an Intel HEX text file into a list of parsed HexFileLine records and serves fixed-size
 * memory pages from it. Read walks the lines in order and carries the latest extended address
 * record forward onto each following data record, so every data record's Address is absolute.
 * While doing so it widens the StartAddr/EndAddr range. GetPage then copies the bytes of stored
 * records that fall inside the requested page, so Read must run first.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace valsaFen
{
    internal class HexFile
    {
        internal uint StartAddr
        {
            get { return _hexStartAdd; }
        }

        internal uint EndAddr
        {
            get { return _hexEndAdd; }
        }

        internal uint LineNumber
        {
            get { return _linenumber; }
        }

        public bool Debug { get;  internal set; }

        private const string EmptyString = "";
        private uint _deviceID;
        private string _version;
        private List<HexFileLine> hexList = new List<HexFileLine>();
        private uint _linenumber = 0;
        /// <summary>
        /// Start begins at the top 24-bit value and end at zero, so the first data record sets
        /// both; EndAddr is exclusive (Address plus Length).
        /// </summary>
        private uint _hexStartAdd = 0x00FFFFFF;
        private uint _hexEndAdd = 0x00000000;


        public static string fileExtention { get; internal set; } = ".hex";

        public HexFile()
        {

        }

        public HexFile(string filename)
        {
            _filename = filename;
        }
        

        public string AppVersion { 
            get { return _version; } 
        }

        public uint DeviceID {
            get { return _deviceID; }
        }

        private string _filename = EmptyString;
        private string[] _lines = null;

        public void Read()
        {
            try
            {
                Read(_filename);
            }
            catch(Exception ex)
            {
                throw ex;
            }
        }

        /// <summary>
        /// Each line must start with ':' and pass its checksum, or parsing stops with an exception;
        /// records accepted before that stay in hexList.
        /// </summary>
        public void Read(String filename)
        {
            HexFileLine LBAline = null;
            uint lineNumber = 0;
            try
            {
                hexList.Clear();
                _lines = File.ReadAllLines(filename);
                foreach(string line in _lines)
                {
                    HexFileLine hfl = new HexFileLine(line);
                    lineNumber++;
                    hfl.ParseLine();
                    // A line typed at or above EXTENDED_SEGMENT_ADDRESS becomes the address base
                    // for later data records until another such line replaces it.
                    if (hfl.Recordtyp >= Recordtype.EXTENDED_SEGMENT_ADDRESS)
                    {
                        LBAline = hfl;
                    }
                    if(hfl.Recordtyp == Recordtype.DATA_RECORD)
                    {
                        if(LBAline != null)
                        {
                            if(LBAline.Recordtyp == Recordtype.EXTENDED_SEGMENT_ADDRESS)
                            {
                                hfl.Segment = LBAline.Segment;
                            }
                            if(LBAline.Recordtyp == Recordtype.EXTENDED_LINEAR_ADDRESS)
                            {
                                hfl.LinearAddress = LBAline.LinearAddress;
                            }
                        }
                        // hier die Adressraum checken ...
                        if (_hexStartAdd > hfl.Address) { _hexStartAdd = hfl.Address; }
                        // Example: base 0x0001 from an extended linear record, offset 0x0010 and
                        // 16 bytes give Address 0x10010, so EndAddr becomes at least 0x10020.
                        if (_hexEndAdd < (hfl.Address + hfl.Length)) { _hexEndAdd = hfl.Address + hfl.Length; }

                    }
                    // The range is updated before this check, so a record with a bad checksum
                    // still widens StartAddr/EndAddr before the exception.
                    if (hfl.IsValid()) hexList.Add(hfl);
                    else throw new FormatException("Wrong checksum");
                }
                if (Debug)
                {
                    Console.WriteLine("");
                    Console.WriteLine("Hex-File:");
                    Console.WriteLine("--------------");
                    Console.WriteLine("Hex-StartAddr: \t0x{0} ", _hexStartAdd.ToString("X6"));
                    Console.WriteLine("Hex-EndAddr: \t0x{0} ", _hexEndAdd.ToString("X6")); ;
                }
            }
            catch(Exception ex)
            {
                // lineNumber was incremented before parsing, so it names the failing line counting
                // from 1, or is 0 if the file could not be read.
                _linenumber = lineNumber;
                throw ex;
            }
        }

        /// <summary>
        /// Returns pageSize bytes for addresses pageIndex*pageSize through
        /// (pageIndex+1)*pageSize-1, with 0xFF where no data record supplies a byte; where records
        /// overlap, the later one in the file wins.
        /// </summary>
        public byte[] GetPage(uint pageSize, uint pageIndex)
        {
            byte empty = 0xff;
            uint startAddress = pageIndex * pageSize;
            uint endAddress = (pageIndex+1) * pageSize - 1;

            // Page wird mit leeren Bytes gefüllt
            byte[] page = Enumerable.Repeat(empty, (int)pageSize).ToArray();

            foreach (HexFileLine line in hexList)
            {
                if (line.Recordtyp == Recordtype.DATA_RECORD)
                {
                    if(line.Address <= endAddress && startAddress < line.Address + line.Length)
                    {
                        // The uint difference wraps and the int cast makes it negative for a
                        // record that begins before the page. Example: pageSize 0x100, pageIndex 1
                        // and a 16-byte record at 0xF8 give i = -8, so its bytes 8 to 15 land in
                        // page[0..7].
                        int i = (int)(line.Address - startAddress);
                        byte[] data = line.Data;

                        for(int j = 0; j<line.Length; j++)
                        {
                            if(i+j >= 0 && i+j < pageSize) page[i + j] = data[j];
                        }
                    }
                }
                
            }
            return page;
        }
    }
}
