/*
 * Models one framed packet: start byte 0x02, register high and low byte, a length byte, that many
 * data bytes, a checksum and end byte 0x03. Outgoing packets get their data from a Set* method or
 * the data-taking constructor and are serialised by GetReadRequest or GetWriteRequest. Incoming
 * ones are assembled by AddHead, AddData and AddTail in that order, or byte by byte by
 * ReadTelegram. The checksum is the two's complement of the byte sum of register, length and data,
 * so adding it to those bytes gives 0 modulo 256.
 */
using System;
using System.Linq;
using System.Text;

namespace valsaFen
{
    class Telegram
    {
        public ushort Register
        {
            get { return _register; }
            set { _register = value; }
        }
        /// <summary>
        /// Setting Length allocates a fresh zeroed data array of that size and clears the checksum.
        /// </summary>
        public byte Length
        {
            get { return _length; }
            set
            {
                _length = value;
                _data = new byte[_length];
                _checkSum = 0;
            }
        }
        /// <summary>
        /// Length follows the array size cut to a byte, so a 300-byte array gives Length 44.
        /// </summary>
        public byte[] Data
        {
            get { return _data; }
            set
            {
                _data = value;
                _length = (byte)(_data.Length);
            }
        }
        public byte CheckSum
        {
            get { return _checkSum; }
            set { _checkSum = value; }
        }
        private const byte STARTBYTE = 0x02;
        private const byte ENDBYTE = 0x03;
        private ushort _register = 0;
        private byte _length = 0;
        private byte[] _data;
        private byte _checkSum = 0;

        public Telegram()
        {
            _register = 0;
            _length = 0;
            _data = new byte[1];
            _checkSum = 0;
        }
        /// <summary>
        /// Leaves the data array null; a Set* call must follow before GetWriteRequest or
        /// GetCheckSum, which walk the data.
        /// </summary>
        public Telegram(ushort register, byte length)
        {
            _register = register;
            _length = length;
            _checkSum = 0;
        }
        public Telegram(ushort register, byte length, byte[] data)
        {
            _register = register;
            _length = length;
            _data = data;
            _checkSum = 0;
        }
        /// <summary>
        /// Reads one byte at a time through a state machine. It skips bytes until a start byte,
        /// takes register and length, reads data only when bit 15 of the register is set, then
        /// takes the checksum and returns this on the end byte. A wrong end byte keeps it waiting
        /// in the last state. It first spins until the output buffer is empty, returns null if the
        /// port is null or closes, and lets ReadByte timeouts propagate.
        /// </summary>
        public Telegram ReadTelegram(System.IO.Ports.SerialPort port)
        {
            int state = 0;
            int index = 0;
            if (port != null)
            {
                if (port.IsOpen)
                {
                    while (port.BytesToWrite > 0)
                    {
                    }
                    do
                    {
                        int value = port.ReadByte();
                        switch (state)
                        {
                            case 0:
                                if (value == STARTBYTE)
                                    state = 1;
                                break;
                            case 1:
                                _register = (ushort)(value << 8);
                                state = 2;
                                break;
                            case 2:
                                _register += (ushort)value;
                                state = 3;
                                break;
                            case 3:
                                _length = (byte)value;
                                if (_register >= 0x8000)
                                {
                                    _data = new byte[_length];
                                    state = _length > 0 ? 4 : 5;
                                }
                                else
                                    state = 5;
                                break;
                            case 4:
                                _data[index++] = (byte)value;
                                if (index == _length)
                                    state = 5;
                                break;
                            case 5:
                                _checkSum = (byte)value;
                                state = 6;
                                break;
                            case 6:
                                if (value == ENDBYTE)
                                    return this;
                                break;
                            default:
                                return null;
                        }
                    } while (port.IsOpen);
                }
            }
            else
            {
                return null;
            }
            return null;
        }
        /// <summary>
        /// Requires exactly four bytes starting with 0x02 and drops old data, so AddData must
        /// follow whenever Length is not zero. A wrong start byte throws FormatException, a wrong
        /// size ArgumentOutOfRangeException and null ArgumentNullException.
        /// </summary>
        public void AddHead(byte[] head)
        {
            if (head != null)
            {
                if (head.Length == 4)
                {
                    if (head[0] == STARTBYTE)
                    {
                        _register = (ushort)((head[1] << 8) | (head[2]));
                        _length = head[3];
                        _data = null;
                        return;
                    }
                    throw new FormatException("AddHead");
                }
                throw new ArgumentOutOfRangeException();
            }
            throw new ArgumentNullException();
        }
        /// <summary>
        /// Accepts only an array of exactly Length bytes and keeps that array reference.
        /// </summary>
        public void AddData(byte[] data)
        {
            if (data != null)
            {
                if (data.Length == _length)
                {
                    _data = data;
                    return;
                }
                throw new ArgumentOutOfRangeException();
            }
            throw new ArgumentNullException();
        }
        /// <summary>
        /// Expects the checksum followed by 0x03; the checksum is stored as received.
        /// </summary>
        public void AddTail(byte[] tail)
        {
            if (tail != null)
            {
                if (tail.Length == 2)
                {
                    if (tail[1] == ENDBYTE)
                    {
                        _checkSum = tail[0];
                        return;
                    }
                    throw new FormatException(string.Format("AddTail End={0}", tail[1]));
                }
                throw new ArgumentException(string.Format("AddTail Lenght={0}", tail.Length));
            }
            throw new ArgumentNullException();
        }
        public void SetByte(byte b)
        {
            _data = new byte[1];
            _data[0] = b;
            _length = (byte)(_data.Length);
            _checkSum = GetCheckSum();
        }
        /// <summary>
        /// These setters replace the data with the value's bytes in host order and refresh the
        /// checksum; on little-endian hosts SetUInt(0x01020304) gives 04 03 02 01.
        /// </summary>
        public void SetShort(ushort b)
        {
            _data = BitConverter.GetBytes(b);
            _length = (byte)(_data.Length);
            _checkSum = GetCheckSum();
        }
        public void SetInt(int data)
        {
            _data = BitConverter.GetBytes(data);
            _length = (byte)_data.Length;
            _checkSum = GetCheckSum();
        }
        public void SetUInt(uint data)
        {
            _data = BitConverter.GetBytes(data);
            _length = (byte)_data.Length;
            _checkSum = GetCheckSum();
        }
        public void SetFloat(float data)
        {
            _data = BitConverter.GetBytes(data);
            _length = (byte)_data.Length;
            _checkSum = GetCheckSum();
        }
        /// <summary>
        /// Forces bit 7 of the register's high byte on to mark a read, and the checksum covers that
        /// flagged byte: register 0x1000 or 0x9000 with length 4 both give 02 90 00 04 6C 03.
        /// </summary>
        public byte[] GetReadRequest()
        {
            byte[] rq = new byte[6];
            rq[0] = STARTBYTE;
            rq[1] = (byte)((_register >> 8) | 0x80);
            rq[2] = (byte)(_register & 0xFF);
            rq[3] = _length;
            rq[4] = (byte)((~(rq[1] + rq[2] + rq[3])) + 1);
            rq[5] = ENDBYTE;
            return rq;
        }
        /// <summary>
        /// Builds a frame of Length + 6 bytes with bit 7 of the high byte cleared. The data array
        /// must hold exactly Length bytes; the checksum slot comes from GetCheckSum and is also
        /// kept in CheckSum.
        /// </summary>
        public byte[] GetWriteRequest()
        {
            byte[] rq = new byte[_length + 6];
            int index = 4;
            rq[0] = STARTBYTE;
            rq[1] = (byte)((_register >> 8) & 0x7f);
            rq[2] = (byte)(_register & 0xFF);
            rq[3] = _length;
            foreach (byte b in _data)
            {
                rq[index] = b;
                index++;
            }
            rq[_length + 4] = GetCheckSum();
            _checkSum = rq[_length + 4];
            rq[_length + 5] = ENDBYTE;
            return rq;
        }
        /// <summary>
        /// Example: register 0x0028, length 1, data 01 sum to 0x2A, and ~0x2A + 1 cut to a byte is
        /// 0xD6. The register bytes are summed as stored, without the read or write bit change the
        /// request builders make.
        /// </summary>
        public byte GetCheckSum()
        {
            byte sum = (byte)((_register >> 8) + (_register & 0xFF));
            byte dsum = 0;
            foreach (byte b in _data)
            {
                dsum = (byte)(dsum + b);
            }
            return (byte)((~(sum + _length + dsum)) + 1);
        }
        /// <summary>
        /// Width follows the data length: four bytes as Int32, two as a sign-extended Int16 (FF FF
        /// gives -1), one as an unsigned byte. Other lengths read the first four bytes and throw
        /// when fewer exist, as with 0 or 3.
        /// </summary>
        internal int GetDataInt()
        {
            if (_data == null) return 0;
            if (_data.Length == 4)
            {
                return BitConverter.ToInt32(this._data, 0);
            }
            else if (_data.Length == 2)
            {
                return BitConverter.ToInt16(this._data, 0);
            }
            else if (_data.Length == 1)
            {
                return _data[0];
            }
            else
            {
                return BitConverter.ToInt32(this._data, 0);
            }
        }
        /// <summary>
        /// Same dispatch without sign extension, so FF FF gives 65535.
        /// </summary>
        internal uint GetDataUInt()
        {
            if (_data == null) return 0;
            if (_data.Length == 4)
            {
                return BitConverter.ToUInt32(this._data, 0);
            }
            else if (_data.Length == 2)
            {
                return BitConverter.ToUInt16(this._data, 0);
            }
            else if (_data.Length == 1)
            {
                return _data[0];
            }
            else
            {
                return BitConverter.ToUInt32(this._data, 0);
            }
        }
        //FLOAT VALUES
        internal float GetDataFloat()
        {
            // Unlike the integer readers, this, GetDataShort and GetDataByte throw when data is
            // null or not exactly the needed size.
            if (this._data == null)
                throw new NullReferenceException();
            if (this._data.Length == 4)
                return BitConverter.ToSingle(this._data, 0);
            else
                throw new FormatException();
        }
        //STRING VALUES
        internal String GetDataString()
        {
            if (this._data == null) return null;
            // ASCII decoding turns any byte above 0x7F into '?'.
            return Encoding.ASCII.GetString(this._data);
        }
        internal ushort GetDataShort()
        {
            if (this._data == null)
                throw new NullReferenceException();
            if (this._data.Length == 2)
                return BitConverter.ToUInt16(this._data, 0);
            else
                throw new FormatException();
        }
        internal byte GetDataByte()
        {
            if (this._data == null)
                throw new NullReferenceException();
            if (this._data.Length == 1)
                return _data[0];
            else
                throw new FormatException();
        }
        /// <summary>
        /// Formats the frame as hyphen-separated hex; the register bytes are reversed from
        /// BitConverter so the high byte comes first on little-endian hosts, e.g.
        /// 02-90-00-04-...-03.
        /// </summary>
        public override string ToString()
        {
            if (Data == null)
            {
                return String.Concat(STARTBYTE.ToString("X2"), "-", BitConverter.ToString((BitConverter.GetBytes(_register)).Reverse().ToArray()), "-",
                    Length.ToString("X2"), "-", CheckSum.ToString("X2"), "-", ENDBYTE.ToString("X2"));
            }
            else
            {
                return String.Concat(STARTBYTE.ToString("X2"), "-", BitConverter.ToString((BitConverter.GetBytes(_register)).Reverse().ToArray()), "-",
                    Length.ToString("X2"), "-", BitConverter.ToString(Data), "-", CheckSum.ToString("X2"), "-", ENDBYTE.ToString("X2"));
            }
        }
    }
}
