/*
 * Declares the shared vocabulary for reading registers and programming flash on a device over a
 * serial port. It covers the device kinds, the ISpiInterface contract that SpiInterface
 * implements, hex record kinds, boot-command register numbers and numeric error codes. The enums
 * hold no logic, but their values go on the wire or into register addresses, so changing a number
 * changes what the device is asked for.
 */
using System;

namespace valsaFen
{
    enum DeviceType
    {
        Unknown,
        Emitter,
        Detector
    };
    /// <summary>
    /// Implemented by SpiInterface, whose base versions of the flash methods (GetBootData,
    /// ErasePage, ProgramFlash and the like) return 0 or do nothing.
    /// </summary>
    interface ISpiInterface
    {
        DeviceType DevType { get; set; }
        int Sleep { get; set; }
        uint PageSize { get; }
        uint PacketSize { get; }

        bool Debug { get; set; }
        bool Verbose { get; set; }

        uint StartAddress { get; }
        uint EndAddress { get; }
        String AppVersion { get; }

        uint GetDeviceID();
        byte GetFlashmode();
        int SetBootMode();
        void SetSerialNumber(uint serialNumber);
        int GetBootData();
        int ErasePage(uint address);
        int ErasePageIndex(uint i);

        int ProgramFlash(HexFile hexFile);
        uint GetFlashChecksum();
        void GetProgramMemory();
        void ClearBootflag();
        void StartApp();
        int WriteDataToFlashAddress(uint flashAddress);
    }
    /// <summary>
    /// Numbered as the record type codes of the Intel HEX format, 0x00 data through 0x05 start
    /// linear address.
    /// </summary>
    public enum Recordtype
    {
        DATA_RECORD = 0x00,
        EOF = 0x01,
        EXTENDED_SEGMENT_ADDRESS = 0x02,
        START_SEGMENT_ADDRESS = 0x03,
        EXTENDED_LINEAR_ADDRESS = 0x04,
        START_LINEAR_ADDRESS = 0x05
    }

    /// <summary>
    /// Register offsets for boot commands, forming the low part of a 16-bit register; SpiInterface
    /// adds 0x1000 per interface and 0x8000 for reads. Both command enums carry identical numbers,
    /// and SpiInterface takes every register from Detector_Boot_Command.
    /// </summary>
    enum Emitter_Boot_Command
    {
        DEVICE_ID = 0x0000,
        SOFTWARE_VERSION = 0x00004,
        ORDER_NUMBER = 0x0000C,
        SERIAL_NUMBER = 0x0001C,
        ERROR_FLAG = 0x00020,
        STATUS_FLAG = 0x00022,
        INPUT_VOLTAGE = 0x00024,
        FLASH_MODE = 0x00028,
        DEVICE_RESET = 0x00029,
        FACTORY_DEFAULT = 0x0002A,
        ENABLE = 0x0002B,
        HARDWARE_VERSION = 0x0002C,
        FIRMWARE_VERSION = 0x000B0,
        APP_START_ADDRESS = 0x000B8,
        APP_END_ADDRESS = 0x000BC,
        MCU_DEVICE_ID = 0x000C0,
        MCU_DEVICE_REV = 0x000C4,
        PAGE_SIZE = 0x000C8,
        FRAME_SIZE = 0x000CA,
        BLOCK_SIZE = 0x000CC,
        APP_CHECKSUM = 0x000CE,
        DATA_READ_PAGE16 = 0x000D0,
        DATA_WRITE_PAGE16 = 0x000D4,
        RAM_READ_BLOCK = 0x000E0,
        RAM_WRITE_BLOCK = 0x000E4,
        FLASH_READ_PAGE24 = 0x000F0,
        FLASH_WRITE_PAGE24 = 0x000F4,
        FLASH_ERASE_PAGE = 0x000F8,
        FLASH_ERASE_PAGE_INDEX = 0x000F9,
        FLASH_ERAGE_RANGE = 0x000FA,
        FLASH_CHECKSUM = 0x000FC
    };
    enum Detector_Boot_Command
    {
        DEVICE_ID = 0x0000,
        SOFTWARE_VERSION = 0x00004,
        ORDER_NUMBER = 0x0000C,
        SERIAL_NUMBER = 0x0001C,
        ERROR_FLAG = 0x00020,
        STATUS_FLAG = 0x00022,
        INPUT_VOLTAGE = 0x00024,
        FLASH_MODE = 0x00028,
        DEVICE_RESET = 0x00029,
        FACTORY_DEFAULT = 0x0002A,
        ENABLE = 0x0002B,
        HARDWARE_VERSION = 0x0002C,
        FIRMWARE_VERSION = 0x000B0,
        APP_START_ADDRESS = 0x000B8,
        APP_END_ADDRESS = 0x000BC,
        MCU_DEVICE_ID = 0x000C0,
        MCU_DEVICE_REV = 0x000C4,
        PAGE_SIZE = 0x000C8,
        FRAME_SIZE = 0x000CA,
        BLOCK_SIZE = 0x000CC,
        APP_CHECKSUM = 0x000CE,
        DATA_READ_PAGE16 = 0x000D0,
        DATA_WRITE_PAGE16 = 0x000D4,
        RAM_READ_BLOCK = 0x000E0,
        RAM_WRITE_BLOCK = 0x000E4,
        FLASH_READ_PAGE24 = 0x000F0,
        FLASH_WRITE_PAGE24 = 0x000F4,
        FLASH_ERASE_PAGE = 0x000F8,
        FLASH_ERASE_PAGE_INDEX = 0x000F9,
        FLASH_ERAGE_RAGE = 0x000FA,
        FLASH_CHECKSUM = 0x000FC
    };

    /// <summary>
    /// Implicit numbering runs from OK = 0 to WRONG_INTERFACETYPE = 12; the device-stage codes
    /// restart at 16, so PAGE_ERASE is 17 and BOOT_FLAG is 22, and 13 to 15 name nothing.
    /// </summary>
    enum Program_Error
    {
        OK,
        NO_PORTNAME,
        WRONG_PORTNAME,
        USED_PORT,
        WRONG_INTERFACE,
        WRONG_FILE,
        NO_FILE,
        NO_CS,
        HEX_ERROR,
        ZIP_ERROR,
        XML_ERROR,
        OLDER_VERSION,
        WRONG_INTERFACETYPE,

        DEVICE_DATA = 16, PAGE_ERASE, SEND_DATA, FLASH_PAGE, CHECKSUM, START_APP, BOOT_FLAG
    }
}
