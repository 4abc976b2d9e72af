/*
 * Parses one Intel HEX record line and checks its checksum. ParseLine reads the fixed-position
 * fields (count, 16-bit offset, record type, payload, checksum) into private fields. The accessors
 * then interpret them, turning the big-endian payload of address records into Segment or
 * LinearAddress values. A data record gets its base only when a caller assigns Segment or
 * LinearAddress, which switches Address between segment, linear and plain offset arithmetic.
 * ParseLine must run before any accessor or IsValid.
 */
using System;
using System.Linq;
using System.Globalization;

namespace valsaFen
{
    internal class HexFileLine
    {
        public string Line
        {
            get { return _line; }
        }

        public uint Address
        {
            get
            {
                // Segment mode shifts the base by 4 bits, linear mode by 16. Example: segment
                // 0x1000 with offset 0x0020 gives 0x10020; linear base 0x0800 with offset 0x1234
                // gives 0x08001234.
                if (_hasExtendedSegment) return (_segment << 4) + _offset;
                else if(_hasLinearAddress) return (_lba << 16) + _offset;
                else return _offset;
            }
        }

        public uint Offset
        {
            get { return _offset; }
        }
        public uint Length
        {
            get { return _length; }
        }
        public Recordtype Recordtyp
        {
            get { return _datatyp; }
        }
        public int Datatyp
        {
            get { return (int)_datatyp; }
        }
        public byte[] Data
        {
            get { return _data; }
        }
        public byte Checksum
        {
            get { return _checkSum; }
        }

        public uint Segment
        {
            get
            {
                if (_datatyp == Recordtype.EXTENDED_SEGMENT_ADDRESS)
                {
                    // Reversing the two payload bytes before BitConverter turns the big-endian
                    // field into its value on a little-endian machine, so bytes 0x12,0x34 read as
                    // 0x1234.
                    ushort segment = BitConverter.ToUInt16(_data.Reverse().ToArray(), 0);
                    return segment;
                }
                else if(_datatyp== Recordtype.START_SEGMENT_ADDRESS)
                {
                    // Start segment records hold CS then IP; the result is CS*16+IP.
                    ushort cs = BitConverter.ToUInt16(_data.Take(2).Reverse().ToArray(), 0);
                    ushort ip = BitConverter.ToUInt16(_data.Skip(2).Reverse().ToArray(), 0);
                    return ((uint)cs<<4) + ip;
                }
                else return _segment;
            }
            set
            {
                // Assigning a segment switches this line to segment addressing and turns off any
                // linear base; the LinearAddress setter does the reverse.
                _hasExtendedSegment = true;
                _hasLinearAddress = false;
                _segment = value;
            }
        }
        public uint LinearAddress
        {
            get
            {
                if (_datatyp == Recordtype.EXTENDED_LINEAR_ADDRESS)
                {
                    uint lba = BitConverter.ToUInt16(_data.Reverse().ToArray(), 0);
                    return lba;
                }
                else return _lba;
            }
            set
            {
                _hasExtendedSegment = false;
                _hasLinearAddress = true;
                _lba = value;
            }
        }

        private string _line;
        private uint _offset;
        private uint _length;
        private Recordtype _datatyp;
        private byte[] _data;
        private byte _checkSum;
        private bool _hasExtendedSegment = false;
        private uint _segment = 0;
        private bool _hasLinearAddress = false;
        private uint _lba = 0;


        public HexFileLine(string line)
        {
            this._line = line;
        }

        public void ParseLine()
        {
            try
            {
                ParseLine(this._line);
            }
            catch(Exception ex)
            {
                throw ex;
            }
        }

        /// <summary>
        /// After the colon, characters 1–2 hold the byte count, 3–6 the offset and 7–8 the record
        /// type, with data from 9 followed by the checksum. A line too short for these positions
        /// makes Substring throw, and a non-hex digit makes Parse throw FormatException.
        /// </summary>
        private void ParseLine(string line)
        {
            NumberStyles hexStyle = NumberStyles.HexNumber;
            if (line.StartsWith(":"))
            {
                _length = byte.Parse(line.Substring(1, 2), hexStyle);
                _offset = ushort.Parse(line.Substring(3, 4), hexStyle);
                uint datatyp = Byte.Parse(line.Substring(7, 2), hexStyle);
                _datatyp = (Recordtype)datatyp;
                switch (_datatyp)
                {
                    case Recordtype.DATA_RECORD:
                        // Only data records use the declared byte count; the address and start
                        // record types below read a fixed 2 or 4 payload bytes.
                        _data = new byte[_length];
                        for (int i = 0; i < _length; i++)
                        {
                            _data[i] = byte.Parse(line.Substring(9 + (2 * i), 2), hexStyle);
                        }
                        _checkSum = Byte.Parse(line.Substring(9 + (2 * (int)_length), 2), hexStyle);
                        break;
                    // EOF carries no payload, so _data stays null and GetChecksum skips it.
                    case Recordtype.EOF: // EOF
                        _checkSum = Byte.Parse(line.Substring(9, 2), hexStyle);

                        break;
                    case Recordtype.EXTENDED_SEGMENT_ADDRESS:
                        _data = new byte[2];
                        for (int i = 0; i < 2; i++)
                        {
                            _data[i] = byte.Parse(line.Substring(9 + (2 * i), 2), hexStyle);
                        }
                        _checkSum = Byte.Parse(line.Substring(13, 2), hexStyle);
                        break;
                    case Recordtype.START_SEGMENT_ADDRESS:
                        _data = new byte[4];
                        for (int i = 0; i < 4; i++)
                        {
                            _data[i] = byte.Parse(line.Substring(9 + (2 * i), 2), hexStyle);
                        }
                        _checkSum = Byte.Parse(line.Substring(17, 2), hexStyle);
                        break;
                    case Recordtype.EXTENDED_LINEAR_ADDRESS:
                        _data = new byte[2];
                        for (int i = 0; i < 2; i++)
                        {
                            _data[i] = byte.Parse(line.Substring(9 + (2 * i), 2), hexStyle);
                        }
                        _checkSum = Byte.Parse(line.Substring(13, 2), hexStyle);
                        break;
                    case Recordtype.START_LINEAR_ADDRESS:
                        _data = new byte[4];
                        for (int i = 0; i < 4; i++)
                        {
                            _data[i] = byte.Parse(line.Substring(9 + (2 * i), 2), hexStyle);
                        }
                        _checkSum = Byte.Parse(line.Substring(17, 2), hexStyle);
                        break;
                    // Any type value outside the six handled cases is rejected.
                    default: throw new FormatException("Wrong record type");

                }
            }
            else
            {
                throw new FormatException("Wrong Start character");
            }
        }
        /// <summary>
        /// Sums the count, the offset's first two BitConverter bytes (its low bytes on a
        /// little-endian machine), the type and the payload. Example: for ':00000001FF' the sum is
        /// 0x01, 0x01 ^ 0xFF = 0xFE, and plus 1 gives 0xFF, matching the stored checksum.
        /// </summary>
        public byte GetChecksum()
        {
            uint checkSum = 0x00;
            checkSum += _length;
            byte[] adr = BitConverter.GetBytes(_offset);
            checkSum += (uint)adr[0] + (uint)adr[1];
            checkSum += (uint)_datatyp;
            if (_datatyp != Recordtype.EOF)
            {
                foreach (byte b in _data)
                {
                    checkSum += b;
                }
            }
            // XOR with 0xFF flips only the low byte, and the byte cast drops higher bits, so the
            // result equals the negated sum modulo 256.
            return (byte)((checkSum ^ 0xFF) + 1);
        }

        public bool IsValid()
        {
            return _checkSum == GetChecksum();
        }
    }
    
}
