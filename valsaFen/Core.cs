/*
 * Core works on the core board itself rather than a slot. It writes 0 to the ENABLE register in
 * DisableAutomatic, writes 1 to DEVICE_RESET to reset the board, reads flash mode and device id,
 * and sets the port's read timeout.
 */
namespace valsaFen
{
    class Core : SpiInterface
    {
        public Core(System.IO.Ports.SerialPort serialPort) : base(serialPort)
        {
        }
        public void DisableAutomatic()
        {
            ushort reg = (ushort)(Detector_Boot_Command.ENABLE);
            WriteByteValue(reg, 0);
        }
        public byte GetMode()
        {
            return GetFlashmode();
        }
        public new int GetDeviceID()
        {
            return (int)base.GetDeviceID();
        }
        public void SetTimeout(int ms)
        {
            _serialPort.ReadTimeout = ms;
        }
        public void ResetCore()
        {
            ushort reg = (ushort)(Detector_Boot_Command.DEVICE_RESET);
            WriteByteValue(reg, 0x01);
        }
    }
}
