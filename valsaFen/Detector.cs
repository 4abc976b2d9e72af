namespace valsaFen
{
    // The detector bootloader has the emitter's register map (Detector_Boot_Command = Emitter_Boot_Command).
    class Detector : Emitter
    {
        /// <summary>
        /// Inherits everything from Emitter, including the 0x1000-per-slot register offset.
        /// </summary>
        public Detector(System.IO.Ports.SerialPort serialPort, int spi_interface) : base(serialPort, spi_interface)
        {
        }
    }
}
