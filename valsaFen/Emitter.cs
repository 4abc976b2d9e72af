/*
 * Emitter drives the bootloader register map of an interface board. Each command is offset by
 * 0x1000 per slot; reads go to that register plus 0x8000, and writes go to the register itself.
 * GetBootData must run before ProgramFlash, since it fills the page and block sizes that
 * programming uses. ProgramFlash sends each page as blocks into RAM and then commits the page with
 * a page write.
 */
using System;
using System.Linq;

namespace valsaFen
{
    class Emitter : SpiInterface
    {
        public Emitter(System.IO.Ports.SerialPort serialPort, int spi_interface) : base(serialPort, spi_interface)
        {
        }
        private ushort Register(Emitter_Boot_Command command)
        {
            // For slot 2, a command becomes 0x2000 plus its value.
            return (ushort)(command + 0x1000 * _spi_int);
        }
        private uint ReadUInt(Emitter_Boot_Command command, byte len)
        {
            Telegram telegram = ReadValue((ushort)(0x8000 + Register(command)), len);
            if (telegram != null)
            {
                return telegram.GetDataUInt();
            }
            // Returns 0 when no reply came, which callers cannot tell apart from a real 0.
            return 0;
        }
        public override int GetBootData()
        {
            _startAddDevice = ReadUInt(Emitter_Boot_Command.APP_START_ADDRESS, 4);
            _endAddDevice = ReadUInt(Emitter_Boot_Command.APP_END_ADDRESS, 4);
            _pageSize = ReadUInt(Emitter_Boot_Command.PAGE_SIZE, 2);
            _blockSize = ReadUInt(Emitter_Boot_Command.BLOCK_SIZE, 2);
            Telegram telegram = ReadValue((ushort)(0x8000 + Register(Emitter_Boot_Command.FIRMWARE_VERSION)), 8);
            // The version is 8 bytes padded with NULs, trimmed here; it is null if the read
            // failed.
            _appVersion = telegram?.GetDataString()?.TrimEnd('\0');
            if (_debug)
            {
                Console.WriteLine("Boot data: Start 0x{0} End 0x{1} Page 0x{2} Block 0x{3} Version {4}", _startAddDevice.ToString("X6"),
                    _endAddDevice.ToString("X6"), _pageSize.ToString("X"), _blockSize.ToString("X"), _appVersion);
            }
            return 0;
        }
        public override int ErasePage(uint address)
        {
            WriteUIntValue(Register(Emitter_Boot_Command.FLASH_ERASE_PAGE), address);
            return 0;
        }
        public override int ProgramFlash(HexFile hexFile)
        {
            // Page size is in words and hex addresses are in bytes, so a page of n words covers 2n
            // bytes of the file.
            uint pageBytes = 2 * _pageSize;
            // For the 16-byte record at 0xE7F8 and 0x800-byte pages, index runs from 28 to 29, two
            // pages.
            for (uint index = hexFile.StartAddr / pageBytes; index <= (hexFile.EndAddr - 1) / pageBytes; index++)
            {
                if (_verbose)
                {
                    Console.WriteLine("Program Page {0} = {1}", index, (index * _pageSize).ToString("X"));
                }
                foreach (byte[] block in hexFile.GetPage(pageBytes, index).Chunk((int)_blockSize))
                {
                    // Blocks go in order into the board's RAM buffer before the page write commits
                    // them.
                    WriteByteArray(Register(Emitter_Boot_Command.RAM_WRITE_BLOCK), block);
                }
                // Passes the page's word address: page 28 of 0x400 words is 0x7000, which is byte
                // address 0xE000.
                WriteUIntValue(Register(Emitter_Boot_Command.FLASH_WRITE_PAGE24), index * _pageSize);
            }
            return 0;
        }
        public override uint GetFlashChecksum()
        {
            return ReadUInt(Emitter_Boot_Command.FLASH_CHECKSUM, 4);
        }
        public override void SetSerialNumber(uint serialNumber)
        {
            WriteUIntValue(Register(Emitter_Boot_Command.SERIAL_NUMBER), serialNumber);
        }
        public override void ClearBootflag()
        {
            if (_debug)
                Console.WriteLine("Interface clear boot flag");
            WriteByteValue(Register(Emitter_Boot_Command.FLASH_MODE), 0x00);
        }
    }
}
