/*
 * Drives a device over a serial port by exchanging framed Telegram packets. Each public call
 * builds a 16-bit register number from a boot command, the interface number and a read flag.
 * ReadValue or one of the Write* helpers then sends the request, waits, and parses the reply's
 * head, optional data and tail into a new Telegram. Callers check the reply for null and compare
 * its register with the requested one or with ERROR_FLAG to decide success. The port must be open;
 * the reply delay is shared by every write and is changed by SetBootMode and SetEnable.
 */
using System;

namespace valsaFen
{
    class SpiInterface : ISpiInterface
    {
        /// <summary>
        /// Delays in milliseconds between sending a write frame and reading its reply; sleepBoot is
        /// used only for the FLASH_MODE and ENABLE writes.
        /// </summary>
        private const int sleepDefault = 2;
        private const int sleepBoot = 50;
        protected DeviceType _devicetype;
        protected System.IO.Ports.SerialPort _serialPort;
        /// <summary>
        /// Interface number; each step adds 0x1000 to every register. Write frames keep only seven
        /// bits of the register's high byte, so values 0 to 7 reach the device unchanged, e.g.
        /// interface 3 with FLASH_MODE gives 0x3028.
        /// </summary>
        protected int _spi_int;
        protected String _appVersion;
        protected uint _mcuDeviceID = 0;
        protected uint _mcuDeviceRev = 0;
        protected uint _pageSize = 0;
        protected uint _blockSize = 0;
        protected uint _packetSize = 0;
        protected uint _startAddDevice = 0;
        protected uint _endAddDevice = 0;
        protected uint _startAddHex = 0;
        protected uint _endAddHex = 0;
        internal ushort _checksum = 0;
        /// <summary>
        /// Current reply delay read by the Write* helpers; it starts at 2 ms and is left at 5 ms
        /// after SetBootMode or SetEnable.
        /// </summary>
        private int sleep = sleepDefault;
        protected bool _debug = false;
        protected bool _verbose = false;
        /// <summary>
        /// Write-only and does not open the port; every transfer returns null while the port is
        /// null or closed, printing a console message only in ReadValue's null case.
        /// </summary>
        public virtual System.IO.Ports.SerialPort Port
        {
            set { _serialPort = value; }
        }
        public SpiInterface()
        {
            _spi_int = 0;
        }
        public SpiInterface(System.IO.Ports.SerialPort serialPort)
        {
            _serialPort = serialPort;
            _spi_int = 0;
        }
        public SpiInterface(System.IO.Ports.SerialPort serialPort, int spi_interface)
        {
            _serialPort = serialPort;
            _spi_int = spi_interface;
        }
        public virtual DeviceType DevType { get { return _devicetype; } set { _devicetype = value; } }
        public virtual int Sleep { get { return sleep; } set { sleep = value; } }
        public virtual uint PageSize { get { return _pageSize; } }
        public virtual uint BlockSize { get { return _blockSize; } }
        public virtual uint PacketSize { get { return _packetSize; } }
        public virtual uint StartAddress { get { return _startAddDevice; } }
        public virtual uint EndAddress { get { return _endAddDevice; } }
        public virtual uint HexStartAddress { get { return _startAddHex; } }
        public virtual uint HexEndAddress { get { return _endAddHex; } }
        public virtual String AppVersion { get { return _appVersion; } }
        public virtual bool Debug { get { return _debug; } set { _debug = value; } }
        public virtual bool Verbose { get { return _verbose; } set { _verbose = value; } }
        /// <summary>
        /// Loops until the whole buffer is filled, since SerialPort.Read may return fewer bytes
        /// than asked; a read timeout reaches the caller as TimeoutException, and a normal return
        /// always equals the buffer length.
        /// </summary>
        private int ReadBytes(byte[] buffer)
        {
            int read = 0;
            while (read < buffer.Length)
            {
                read += _serialPort.Read(buffer, read, buffer.Length - read);
            }
            return read;
        }
        /// <summary>
        /// Sends a 6-byte read request and waits a fixed second, not the Sleep value, before
        /// reading a 4-byte head, Length data bytes and a 2-byte tail. Example: reg 0x9000 with len
        /// 4 goes out as 02 90 00 04 6C 03. A timeout yields null; any other exception, such as a
        /// bad start or end byte, discards pending input and returns the partly filled Telegram
        /// rather than null.
        /// </summary>
        protected Telegram ReadValue(ushort reg, byte len)
        {
            Telegram telegram = null;
            byte[] head;
            int read = 0;
            Telegram rq = new Telegram(reg, len);
            if (_serialPort != null)
            {
                if (_serialPort.IsOpen)
                {
                    try
                    {
                        _serialPort.Write(rq.GetReadRequest(), 0, 6);
                        System.Threading.Thread.Sleep(1000);
                        telegram = new Telegram();
                        head = new byte[4];
                        read = ReadBytes(head);
                        if (read == 4)
                        {
                            telegram.AddHead(head);
                            int length = telegram.Length;
                            head = new byte[length];
                            ReadBytes(head);
                            telegram.AddData(head);
                            head = new byte[2];
                            ReadBytes(head);
                            telegram.AddTail(head);
                        }
                    }
                    catch (TimeoutException tex)
                    {
                        System.Diagnostics.Debug.WriteLine(tex.StackTrace.ToString());
                        telegram = null;
                    }
                    catch (Exception ex)
                    {
                        telegram?.ToString();
                        System.Diagnostics.Debug.WriteLine(ex.StackTrace.ToString());
                        _serialPort.DiscardInBuffer();
                    }
                }
            }
            else
            {
                System.Console.WriteLine("Keine Verbindung zum Gerät.");
            }
            return telegram;
        }
        /// <summary>
        /// Writes one byte as a 7-byte frame (six framing bytes plus the data), then reads the
        /// reply after the Sleep delay. Example: reg 0x0028 with value 1 sends 02 00 28 01 01 D6
        /// 03.
        /// </summary>
        protected Telegram WriteByteValue(ushort reg, byte val)
        {
            Telegram telegram = null;
            byte[] head;
            Telegram rq = new Telegram(reg, 1);
            rq.SetByte(val);
            if (_serialPort != null)
            {
                if (_serialPort.IsOpen)
                {
                    try
                    {
                        _serialPort.Write(rq.GetWriteRequest(), 0, 7);
                        telegram = new Telegram();
                        System.Threading.Thread.Sleep(sleep);
                        head = new byte[4];
                        ReadBytes(head);
                        telegram.AddHead(head);
                        // Reply data is read only for registers with bit 15 set or for the error
                        // register 0x0020, which is compared without the interface offset; any
                        // other reply is taken as head plus tail, leaving Data null.
                        if (telegram.Register >= 0x8000)
                        {
                            int length = telegram.Length;
                            head = new byte[length];
                            ReadBytes(head);
                            telegram.AddData(head);
                        }
                        else if (telegram.Register == (ushort)Detector_Boot_Command.ERROR_FLAG)
                        {
                            int length = telegram.Length;
                            head = new byte[length];
                            ReadBytes(head);
                            telegram.AddData(head);
                        }
                        head = new byte[2];
                        ReadBytes(head);
                        telegram.AddTail(head);
                    }
                    catch (TimeoutException tex)
                    {
                        System.Diagnostics.Debug.WriteLine(tex.StackTrace.ToString());
                        telegram = null;
                    }
                    catch (Exception ex)
                    {
                        telegram?.ToString();
                        System.Diagnostics.Debug.WriteLine(ex.StackTrace.ToString());
                        _serialPort.DiscardInBuffer();
                    }
                }
            }
            return telegram;
        }
        /// <summary>
        /// Same exchange as WriteByteValue with a four-byte payload, hence the fixed 10-byte frame;
        /// payload byte order follows BitConverter on the host.
        /// </summary>
        protected Telegram WriteUIntValue(ushort reg, uint val)
        {
            byte[] head;
            Telegram telegram = null;
            Telegram rq = new Telegram(reg, 4);
            rq.SetUInt(val);
            if (_serialPort != null)
            {
                if (_serialPort.IsOpen)
                {
                    try
                    {
                        System.Diagnostics.Debug.WriteLine("Write: " + BitConverter.ToString(rq.GetWriteRequest()));
                        _serialPort.Write(rq.GetWriteRequest(), 0, 10);
                        telegram = new Telegram();
                        System.Threading.Thread.Sleep(sleep);
                        head = new byte[4];
                        ReadBytes(head);
                        telegram.AddHead(head);
                        if (telegram.Register >= 0x8000)
                        {
                            int length = telegram.Length;
                            head = new byte[length];
                            ReadBytes(head);
                            telegram.AddData(head);
                        }
                        else if (telegram.Register == (ushort)Detector_Boot_Command.ERROR_FLAG)
                        {
                            int length = telegram.Length;
                            head = new byte[length];
                            ReadBytes(head);
                            telegram.AddData(head);
                        }
                        head = new byte[2];
                        ReadBytes(head);
                        telegram.AddTail(head);
                    }
                    catch (TimeoutException tex)
                    {
                        System.Diagnostics.Debug.WriteLine(tex.StackTrace.ToString());
                        telegram = null;
                    }
                    catch (Exception ex)
                    {
                        telegram?.ToString();
                        System.Diagnostics.Debug.WriteLine(ex.StackTrace.ToString());
                        _serialPort.DiscardInBuffer();
                    }
                }
            }
            return telegram;
        }
        /// <summary>
        /// Sends the frame at its full built length, so the payload must fit a byte count: a
        /// 256-byte array would set Length to 0. Reply handling matches WriteByteValue.
        /// </summary>
        protected Telegram WriteByteArray(ushort reg, byte[] val)
        {
            Telegram telegram = null;
            byte[] head;
            Telegram rq = new Telegram(reg, (byte)val.Length, val);
            if (_serialPort != null)
            {
                if (_serialPort.IsOpen)
                {
                    try
                    {
                        byte[] write = rq.GetWriteRequest();
                        _serialPort.Write(write, 0, write.Length);
                        System.Diagnostics.Debug.WriteLine("Write: " + BitConverter.ToString(rq.GetWriteRequest()));
                        telegram = new Telegram();

                        System.Threading.Thread.Sleep(sleep); 
                        head = new byte[4];
                        ReadBytes(head);
                        telegram.AddHead(head);
                        if (telegram.Register >= 0x8000)
                        {
                            int length = telegram.Length;
                            head = new byte[length];
                            ReadBytes(head);
                            telegram.AddData(head);
                        }
                        else if (telegram.Register == (ushort)Detector_Boot_Command.ERROR_FLAG)
                        {
                            int length = telegram.Length;
                            head = new byte[length];
                            ReadBytes(head);
                            telegram.AddData(head);
                        }
                        head = new byte[2];
                        ReadBytes(head);
                        telegram.AddTail(head);
                    }
                    catch (TimeoutException tex)
                    {
                        System.Diagnostics.Debug.WriteLine(tex.StackTrace.ToString());
                        telegram = null;
                    }
                    catch (Exception ex)
                    {
                        telegram?.ToString();
                        System.Diagnostics.Debug.WriteLine(ex.StackTrace.ToString());
                        _serialPort.DiscardInBuffer();
                    }
                }
            }
            return telegram;
        }

        /// <summary>
        /// Reads four bytes from DEVICE_ID with the read flag 0x8000 added, so interface 1 asks
        /// register 0x9000. Returns 0 when no reply arrives.
        /// </summary>
        public uint GetDeviceID()
        {
            uint deviceID = 0;
            ushort reg = (ushort)(0x8000 + Detector_Boot_Command.DEVICE_ID + 0x1000 * _spi_int);
            Telegram telegram = ReadValue(reg, 4);
            if (telegram != null)
            {
                deviceID = telegram.GetDataUInt();
            }
            return deviceID;
        }

        /// <summary>
        /// 0xfe is returned when no reply arrives; a reply whose data is not exactly one byte makes
        /// GetDataByte throw out of this method.
        /// </summary>
        public byte GetFlashmode()
        {
            byte flashmode = 0xfe;
            ushort reg = (ushort)(0x8000 + Detector_Boot_Command.FLASH_MODE + 0x1000 * _spi_int);
            Telegram telegram = ReadValue(reg, 1);
            if (telegram != null)
            {
                flashmode = telegram.GetDataByte();
            }
            return flashmode;
        }
        /// <summary>
        /// Writes 1 to FLASH_MODE with the longer 50 ms delay. Returns 0 when the reply echoes the
        /// requested register, the two-byte code of an ERROR_FLAG reply, or -1 for no reply or any
        /// other register; an error reply without exactly two data bytes throws.
        /// </summary>
        public int SetBootMode()
        {
            if (_debug)
            {
                System.Console.WriteLine("Set Boot Mode");
            }
            ushort reg = (ushort)(Detector_Boot_Command.FLASH_MODE + 0x1000 * _spi_int);
            sleep = sleepBoot;
            Telegram telegram = WriteByteValue(reg, 1);
            sleep = 5;
            if (telegram != null)
            {
                ushort check = telegram.Register;
                if (check == reg)
                    return 0;
                if (check == (ushort)Detector_Boot_Command.ERROR_FLAG)
                {
                    return telegram.GetDataShort();
                }
            }
            return -1;
        }
        /// <summary>
        /// Same pattern and results as SetBootMode, writing the given byte to ENABLE.
        /// </summary>
        public int SetEnable(byte en)
        {
            ushort reg = (ushort)(Detector_Boot_Command.ENABLE + 0x1000 * _spi_int);
            sleep = sleepBoot;
            Telegram telegram = WriteByteValue(reg, en);
            sleep = 5;
            if (telegram != null)
            {
                ushort check = telegram.Register;
                if (check == reg)
                    return 0;
                if (check == (ushort)Detector_Boot_Command.ERROR_FLAG)
                {
                    return telegram.GetDataShort();
                }
            }
            return -1;
        }
        /// <summary>
        /// Reads four bytes from FLASH_CHECKSUM and only prints the value to the console; callers
        /// get nothing back.
        /// </summary>
        public void GetProgramMemory()
        {
            uint val = 5;
            ushort reg = (ushort)(0x8000 + Detector_Boot_Command.FLASH_CHECKSUM + 0x1000 * _spi_int);
            Telegram telegram = ReadValue(reg, 4);
            if (telegram != null)
            {
                val = telegram.GetDataUInt();
                Console.WriteLine("Gelesener Wert: " + val.ToString());
            }
            else
            {
                Console.WriteLine("Fehler beim Lesen des Telegramms.");
            }
        }
        /// <summary>
        /// Stores the range as given for HexStartAddress and HexEndAddress; no ordering or bounds
        /// are applied.
        /// </summary>
        public void SetHexAddress(uint start, uint end)
        {
            _startAddHex = start;
            _endAddHex = end;
        }
        /// <summary>
        /// Base versions report 0 or do nothing; they are virtual so a derived class can supply
        /// device-specific flash handling.
        /// </summary>
        public virtual int GetBootData() { return 0; }
        public virtual uint GetFlashChecksum() { return 0; }
        public virtual int ErasePage(uint address) { return 0; }
        public virtual int ErasePageIndex(uint i) { return 0; }
        public virtual int ProgramFlash(HexFile hexfile) { return 0; }
        public virtual void SetSerialNumber(uint serialNumber) { }
        public virtual void ClearBootflag() { }
        public virtual int WriteDataToFlashAddress(uint flashAddress) { return 0; }
        /// <summary>
        /// Writes 0x01 to the interface's FLASH_MODE register with the current Sleep delay and
        /// ignores the reply.
        /// </summary>
        public virtual void StartApp()
        {
            if (_debug)
                System.Console.WriteLine("Interface start application");
            ushort reg = (ushort)(Detector_Boot_Command.FLASH_MODE + 0x1000 * _spi_int);
            WriteByteValue(reg, 0x01);
        }
    }
}
