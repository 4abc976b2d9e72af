/*
 * Command-line tool that flashes firmware onto a device behind a core board, reached over a serial
 * port and one of four SPI interfaces. Main parses the arguments first; with -c it only reads the
 * update file. Otherwise it identifies the device and puts it into boot mode, erases and programs
 * flash, compares the checksum, and optionally writes a serial number. It then checks that the new
 * application starts and the bootloader can be re-entered, starts the application, and closes the
 * port. Each step reads instance fields set by the steps before it (serialPort, core, spi_device,
 * hexDataFile), so the order of calls in Main has to be kept. Failures are stored in error, which
 * becomes the process exit code.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.IO.Ports;
using System.Linq;
using System.Diagnostics;
using System.Threading;

namespace valsaFen
{
    /// <summary>
    /// Holds the parsed options and the device handles for one run; Main creates a single instance
    /// and drives every step through it.
    /// </summary>
    class Program
    {
        #region Fields

        /// <summary>
        /// AuslesenDevice compares the core board's reported ID with this value before it talks to
        /// any SPI device.
        /// </summary>
        private const int CoreDeviceId = 0x00100100;

        /// <summary>
        /// Each application ID below pairs with a boot ID that differs from it only by the top bit
        /// (0x80000000). The code uses this pair to tell whether a device has switched between
        /// application and bootloader.
        /// </summary>
        private const uint EmitterAppId = 0x00200100u;
        private const uint PyroAppId = 0x00200200u;
        private const uint ThermoAppId = 0x00200300u;

        private const uint EmitterBootId = 0x80200100u;
        private const uint PyroBootId = 0x80200200u;
        private const uint ThermoBootId = 0x80200300u;

        /// <summary>
        /// For Detector devices, ProgramHexFile erases only the page at this address instead of
        /// erasing the hex file's whole address range.
        /// </summary>
        private const uint DetectorFirstAppPageAddress = 0x7000u;

        /// <summary>
        /// Raw -i value, defaulting to "1". CheckParameterError parses it into spi_int, so in check
        /// mode spi_int keeps its initial 1.
        /// </summary>
        private string spi_interface = "1";
        private int spi_int = 1;
        private string port;
        private string filename;

        /// <summary>
        /// Holds a Program_Error code cast to int, or 1 when device detection fails. 0 means
        /// success. A later assignment overwrites an earlier one, and Main returns the final value.
        /// </summary>
        private int error = 0;
        private uint sn_number = 0;

        /// <summary>
        /// Set by -b. In the shown code it only suppresses the device and hex version printout in
        /// ProgramHexFile.
        /// </summary>
        private bool back = false;
        /// <summary>
        /// Set by -c. Main then reads the file and cleans up without opening the port.
        /// </summary>
        private bool check = false;
        private bool debug = false;
        private bool sn = false;
        /// <summary>
        /// Set by -s. SwitchToApp then skips StartApp.
        /// </summary>
        private bool stay = false;
        private bool verbose = false;
        private bool quit = false;

        /// <summary>
        /// Stays null until AuslesenDevice recognises the ID on the SPI interface; every later step
        /// calls through it.
        /// </summary>
        private ISpiInterface spi_device = null;
        private SerialPort serialPort;
        private Core core;
        private SpiInterface spi;
        /// <summary>
        /// Includes the leading dot. It is set in CheckParameterError and set again in ReadHexFile,
        /// and compared against PacketFile.fileExtention and HexFile.fileExtention.
        /// </summary>
        private string fileExtention;

        private PacketFile packetFile;
        private JsonFile jsonFile;
        private JsonData jsonData;

        private HexFile hexDataFile;

        /// <summary>
        /// Value of -k. CompareChecksum compares it as a string with the device checksum formatted
        /// as eight upper-case hex digits.
        /// </summary>
        private static string checksumFromBatch = null;

        #endregion

        #region Main

        /// <summary>
        /// Returns the process exit code: 0 on success, otherwise the code left in error, after
        /// printing "Fail".
        /// </summary>
        static int Main(string[] args)
        {
            Program program = new Program();

            // With no arguments only the help is printed; error is still 0, so the exit code is 0.
            if (args.Length == 0)
            {
                program.PrintHelp();
                return program.error;
            }

            if (program.AuswertenParameter(args))
            {                
                if (program.check)
                {
                    // The return value is ignored here; a read failure is reported only through
                    // error, which ReadHexFile sets to HEX_ERROR.
                    program.ReadHexFile();
                    program.DeleteTempPath();
                    return program.error;
                }
                else
                {
                    bool serialport = program.AuslesenDevice();

                    // ReadHexFile runs only when device detection succeeded, because &&
                    // short-circuits.
                    if (serialport && program.ReadHexFile())
                    {
                        try
                        {
                            // The range check in ProgramHexFile throws
                            // ArgumentOutOfRangeException, and TestApp throws FormatException. The
                            // two catch blocks below map them to HEX_ERROR and START_APP.
                            program.ProgramHexFile();
                            program.CompareChecksum();
                            
                            if (program.sn)
                            {
                                program.WriteSerialNumber();
                            }

                            program.TestApp();
                            program.SwitchToApp();
                        }
                        catch (ArgumentOutOfRangeException err1)
                        {
                            if (program.debug)
                            {
                                Console.WriteLine(err1.Message);
                            }

                            program.error = (int)Program_Error.HEX_ERROR;
                        }
                        catch (FormatException err2)
                        {
                            if (program.debug)
                            {
                                Console.WriteLine(err2.Message);
                            }

                            program.error = (int)Program_Error.START_APP;
                        }
                    }
                    else if (!serialport)
                    {
                        // AuslesenDevice does not set error itself, so a failed detection is
                        // reported here as exit code 1.
                        program.error = 1;
                    }

                    // Runs whenever detection was attempted, including when ReadHexFile failed.
                    // This lets the core be reset and the port released.
                    program.ClosePort();
                }
            }

            // Removes the directory that a packet file was extracted into, whether or not the
            // earlier steps succeeded.
            program.DeleteTempPath();

            if (program.error == 0)
            {
                return 0;
            }
            else
            {
                Console.WriteLine("Fail");

                return program.error;
            }
        }

        #endregion

        #region Methods

        /// <summary>
        /// Walks the arguments left to right. A token starting with "-" is matched on the text
        /// after the dash. Options that take a value consume the next token as well (i += 2).
        /// Unknown options and bare words are skipped one token at a time. For example, "-p COM3 -f
        /// fw.hex -v" sets port, filename and verbose. A value option at the end of the list with
        /// nothing after it returns false at once.
        /// </summary>
        private bool AuswertenParameter(string[] values)
        {
            int i = 0;
            var help = false;

            while (i < values.Length)
            {
                if (values[i].StartsWith("-"))
                {
                    string parameter = values[i].Substring(1);

                    switch (parameter)
                    {
                        case "k":
                            if (i + 1 < values.Length)
                            {
                                checksumFromBatch = values[i + 1];
                            }
                            else
                            {
                                Console.WriteLine("Error: Parameter is missing");
                                return false;
                            }
                            i += 2;
                            break;
                        case "p":
                            if (i + 1 < values.Length)
                            {
                                port = values[i + 1];
                            }
                            else
                            {
                                Console.WriteLine("Error: Parameter is missing");
                                return false;
                            }
                            i += 2;
                            break;
                        case "i":
                            if (i + 1 < values.Length)
                            {
                                spi_interface = values[i + 1];
                            }
                            else
                            {
                                Console.WriteLine("Error: Parameter is missing");
                                return false;
                            }
                            i += 2;
                            break;
                        case "f":
                            if (i + 1 < values.Length)
                            {
                                filename = values[i + 1];
                            }
                            else
                            {
                                Console.WriteLine("Error: Parameter is missing");
                                return false;
                            }
                            i += 2;
                            break;
                        case "n":
                            if (i + 1 < values.Length)
                            {
                                // uint.Parse throws on text that is not a non-negative integer in
                                // uint range, for example "-5" or "abc".
                                sn_number = uint.Parse(values[i + 1]);
                                sn = true;
                            }
                            else
                            {
                                Console.WriteLine("Error: Parameter is missing");
                                return false;
                            }
                            i += 2;
                            break;
                        case "h":
                            help = true;
                            i++;
                            break;
                        case "v":
                            verbose = true;
                            i++;
                            break;
                        case "b":
                            back = true;
                            i++;
                            break;
                        case "c":
                            check = true;
                            i++;
                            break;
                        case "d":
                            debug = true;
                            i++;
                            break;
                        case "s":
                            stay = true;
                            i++;
                            break;
                        case "q":
                            quit = true;
                            i++;
                            break;
                        default:
                            i++;
                            break;
                    }
                }
                else
                { 
                    i++;
                }
            }

            // -h is acted on only after the whole list is scanned. Returning false makes Main skip
            // every step except the temp cleanup.
            if (help)
            {
                PrintHelp();
                return false;
            }

            bool result;

            // Check mode skips port, interface and file validation and turns verbose off, so the
            // report below is never printed in that mode.
            if (!check)
            {
                result = CheckParameterError();
            }
            else
            {
                verbose = false;
                result = true;
            }

            if (verbose)
            {
                if (result)
                {
                    Console.WriteLine("Port: \t\t" + port);
                    Console.WriteLine("Interface: \t" + spi_interface);
                    // Relies on fileExtention having been set by CheckParameterError just above.
                    if (fileExtention == PacketFile.fileExtention)
                    {
                        Console.WriteLine("Updatefile: \t" + filename);
                    }
                    else if (fileExtention == HexFile.fileExtention)
                    {
                        Console.WriteLine("Hexfile: \t" + filename);
                    }
                    else
                    {
                        Console.WriteLine("Wrong file extension: \t" + filename);
                        result = false;
                    }
                }
                else
                {
                    Console.WriteLine("Error at Parameter-Check.");
                }
            }

            return result;
        }

        /// <summary>
        /// Validates port, interface and file in that order and returns false if any of them fails.
        /// A bad port or a missing file lets checking continue, so a later code overwrites an
        /// earlier one; with both port and file missing, error ends as WRONG_FILE. An interface
        /// that is out of range or not a number returns at once and skips the file check.
        /// </summary>
        private bool CheckParameterError()
        {
            bool result = true;

            if (port != null)
            {
                string[] serialPorts = SerialPort.GetPortNames();

                // The port name must match an entry from GetPortNames exactly.
                if (serialPorts.Contains(port))
                {
                    serialPort = new SerialPort(port);

                    // Opens the port briefly to find out whether another process holds it; Open
                    // throws in that case and the catch reports USED_PORT. The probed instance is
                    // then discarded and a fresh, unopened SerialPort is kept for AuslesenDevice
                    // to open.
                    try
                    {
                        if (!serialPort.IsOpen)
                        {
                            serialPort.Open();
                            Thread.Sleep(2);

                            if (serialPort.IsOpen)
                            {
                                serialPort.Dispose();
                            }
                        }
                        else
                        {
                            serialPort.Close();
                        }
                        serialPort = new SerialPort(port);
                    }
                    catch (Exception ex)
                    {
                        error = (int)Program_Error.USED_PORT;
                        Debug.WriteLine(ex.StackTrace);
                        Console.WriteLine("Error: Port already in use");
                        result = false;
                        return false;
                    }
                }
                else
                {
                    error = (int)Program_Error.WRONG_PORTNAME;
                    Console.WriteLine("Error: No Port with this name");
                    result = false;
                }
            }
            else
            {
                error = (int)Program_Error.NO_PORTNAME;
                Console.WriteLine("Error: Port is missing");
                result = false;
            }

            if (spi_interface != null)
            {
                // TryParse writes spi_int even when it fails, setting it to 0. The checks below
                // accept only 1 to 4.
                bool isInt = int.TryParse(spi_interface, out spi_int);

                if (isInt)
                {
                    if (spi_int < 1)
                    {
                        error = (int)Program_Error.WRONG_INTERFACE;

                        Console.WriteLine("Error: Interface is not a range 1-4");

                        return false;
                    }
                    if (spi_int > 4)
                    {
                        error = (int)Program_Error.WRONG_INTERFACE;

                        Console.WriteLine("Error: Interface is not a range 1-4");

                        return false;
                    }
                }
                else
                {
                    error = (int)Program_Error.WRONG_INTERFACE;

                    Console.WriteLine("Error: Parameter is not a number");

                    return false;
                }
            }
            else
            {
                error = (int)Program_Error.WRONG_INTERFACE;

                Console.WriteLine("Error: Interface is missing");

                result = false;
            }

            if (filename != null)
            {
                if (File.Exists(filename))
                {
                    // Takes the text from the last dot onward. A name without a dot gives an empty
                    // extension, which matches neither known type and is rejected.
                    int dotIndex = filename.LastIndexOf('.');
                    fileExtention = dotIndex >= 0 ? filename.Substring(dotIndex) : string.Empty;
                    if (fileExtention == HexFile.fileExtention)
                    {
                    }
                    else if (fileExtention == PacketFile.fileExtention)
                    {
                    }
                    else
                    {
                        error = (int)Program_Error.WRONG_FILE;
                        Console.WriteLine("Error: unkown file extention");
                        result = false;
                    }
                }
                else
                {
                    error = (int)Program_Error.WRONG_FILE;

                    Console.WriteLine("Error: File not exist");

                    result = false;
                }
            }
            else
            {
                error = (int)Program_Error.WRONG_FILE;

                Console.WriteLine("Error: Hexfile is missing");

                result = false;
            }
            return result;
        }

        /// <summary>
        /// Opens the port, wraps it in Core, and checks the core board ID. It then reads the SPI
        /// device ID and chooses a handler by that ID: Emitter for the emitter IDs, Detector for
        /// the pyro and thermo IDs. A device found in application mode is switched to boot mode,
        /// and the switch is confirmed by reading the matching boot ID. Each confirmed branch calls
        /// GetBootData, and the later steps use the device through the object created here. Returns
        /// false when the core, the SPI device or the mode switch is not recognised.
        /// </summary>
        private bool AuslesenDevice()
        {
            bool result = true;

            if (!serialPort.IsOpen)
            {
                serialPort.Open();
            }

            core = new Core(serialPort);
            core.SetTimeout(1000);
            // Every later step runs with the core's automatic mode disabled.
            core.DisableAutomatic();

            uint deviceIdAfterSwitch;
            byte flashmodeCore = core.GetMode();
            
            int deviceIdCore = core.GetDeviceID();

            if (deviceIdCore == CoreDeviceId)
            {
                spi = new SpiInterface(serialPort, spi_int);

                core.SetTimeout(1000);

                //TESTE INTERFACE
                var id = spi.GetDeviceID();

                if(debug)
                {
                    Console.WriteLine("Interface DeviceID: 0x{0}", id.ToString("X8"));
                }

                switch (id)
                {
                    case EmitterAppId:
                        if (debug)
                        {
                            Console.WriteLine("Emitter in App-Mode.");
                        }

                        spi_device = new Emitter(serialPort, spi_int);

                        spi_device.Debug = debug;
                        spi_device.Verbose = verbose;

                        spi_device.SetBootMode();

                        // The emitter and thermo branches wait five seconds after SetBootMode
                        // before reading the ID again; the pyro branch reads it straight away.
                        Thread.Sleep(5000);

                        deviceIdAfterSwitch = spi_device.GetDeviceID();

                        if (debug)
                        {
                            Console.WriteLine("DeviceID: {0}", deviceIdAfterSwitch);
                        }

                        // If the device does not report the emitter boot ID after the switch,
                        // detection fails and GetBootData is not called.
                        if (deviceIdAfterSwitch != EmitterBootId)
                        {
                            result = false;

                            if (debug)
                            {
                                Console.WriteLine("Emitter hat kein Bootloader.");
                            }
                        }
                        else
                        {
                            if (debug)
                            {
                                Console.WriteLine("Emitter in Boot-Mode.");
                            }
                            spi_device.GetBootData();

                            spi_device.DevType = DeviceType.Emitter;
                        }
                        break;

                    case PyroAppId:
                        if (debug)
                        {
                            Console.WriteLine("Pyro in App-Mode.");
                        }

                        spi_device = new Detector(serialPort, spi_int);

                        spi_device.Debug = debug;
                        spi_device.Verbose = verbose;

                        spi_device.SetBootMode();
                        spi_device.DevType = DeviceType.Detector;

                        deviceIdAfterSwitch = spi_device.GetDeviceID();

                        if (deviceIdAfterSwitch != PyroBootId)
                        {
                            result = false;
                        }
                        else
                        {
                            spi_device.GetBootData();
                        }
                        break;

                    case ThermoAppId:
                        if (debug)
                        {
                            Console.WriteLine("Thermo in App-Mode.");
                        }

                        spi_device = new Detector(serialPort, spi_int);

                        spi_device.Debug = debug;
                        spi_device.Verbose = verbose;

                        spi_device.SetBootMode();
                        spi_device.DevType = DeviceType.Detector;

                        Thread.Sleep(5000);

                        deviceIdAfterSwitch = spi_device.GetDeviceID();

                        if (deviceIdAfterSwitch != ThermoBootId)
                        {
                            result = false;
                        }
                        else
                        {
                            spi_device.GetBootData();
                        }
                        break;

                    // A device already in boot mode needs no switch; only its boot data is read.
                    case EmitterBootId:
                        if (debug)
                        {
                            Console.WriteLine("Emitter in Boot-Mode.");
                        }

                        spi_device = new Emitter(serialPort, spi_int);

                        spi_device.Debug = debug;
                        spi_device.Verbose = verbose;

                        spi_device.GetBootData();

                        spi_device.DevType = DeviceType.Emitter;
                        break;

                    case PyroBootId:
                        if (debug)
                        {
                            Console.WriteLine("Pyro in Boot-Mode.");
                        }

                        spi_device = new Detector(serialPort, spi_int);

                        spi_device.Debug = debug;
                        spi_device.Verbose = verbose;

                        spi_device.GetBootData();
                        
                        spi_device.DevType = DeviceType.Detector;
                        break;

                    case ThermoBootId:
                        if (debug)
                        {
                            Console.WriteLine("Thermo in Boot-Mode.");
                        }

                        spi_device = new Detector(serialPort, spi_int);

                        spi_device.Debug = debug;
                        spi_device.Verbose = verbose;

                        spi_device.GetBootData();

                        spi_device.DevType = DeviceType.Detector;
                        break;

                    // Any other ID, including a device that did not answer as expected, leaves
                    // spi_device null and fails detection.
                    default:
                        if (debug)
                        {
                            Console.WriteLine("Unknown Board on Interface_" + spi_int.ToString());
                        }
                        result = false;
                        break;
                }

                if (spi_device == null)
                {
                    result = false;
                }
            }
            else
            {
                // This message is printed whenever the core board ID does not match CoreDeviceId.
                Console.WriteLine("Error: Wrong port name");
                result = false;
            }

            return result;
        }

        /// <summary>
        /// Picks the reader by file extension. A packet file is parsed into its JSON and hex parts
        /// and its HexFile is read; a hex file is read directly. Any exception, including an
        /// unknown extension or a name without a dot, is caught. In that case the stack trace is
        /// printed, error is set to HEX_ERROR, and false is returned.
        /// </summary>
        private bool ReadHexFile()
        {
            try
            {
                // LastIndexOf returns -1 for a name without a dot, and Substring(-1) then throws
                // ArgumentOutOfRangeException, which the catch below handles.
                fileExtention = filename.Substring(filename.LastIndexOf('.'));

                if (fileExtention == PacketFile.fileExtention)
                {
                    packetFile = new PacketFile(filename);

                    string hexFileName = packetFile.Parse();

                    jsonFile = packetFile.JsonFile;
                    jsonData = packetFile.JsonData;
                    hexDataFile = packetFile.HexFile;
                    hexDataFile.Debug = debug;

                    hexDataFile.Read();
                }
                else if (fileExtention == HexFile.fileExtention)
                {
                    hexDataFile = new HexFile(filename);
                    hexDataFile.Debug = debug;

                    hexDataFile.Read();
                }
                else
                {
                    throw new ArgumentException("Wrong FileExtention");
                }

                return true;
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex.StackTrace);
                error = (int)Program_Error.HEX_ERROR;
            }

            return false;

        }

        /// <summary>
        /// Removes the extraction directory and the files directly inside it.
        /// </summary>
        private void DeleteTempPath()
        {
            if (Directory.Exists(PacketFile.tempDictionary))
            {
                foreach (string extractedFileName in Directory.GetFiles(PacketFile.tempDictionary))
                {
                    // File.Delete refuses read-only files, so the attributes are reset first.
                    // Directory.Delete below is non-recursive and throws if any subdirectory
                    // remains.
                    File.SetAttributes(extractedFileName, FileAttributes.Normal);
                    File.Delete(extractedFileName);
                }

                Directory.Delete(PacketFile.tempDictionary);
            }
        }

        /// <summary>
        /// Checks that the hex range fits the device range, erases the target area, and programs
        /// flash. Hex addresses are halved before they are compared with the device addresses; for
        /// example, a hex StartAddr of 0x2000 is checked as 0x1000 against spi_device.StartAddress.
        /// A range failure throws ArgumentOutOfRangeException to Main. A timeout during erase or
        /// programming is caught here and does not change error.
        /// </summary>
        private void ProgramHexFile()
        {
            if (!back)
            {
                if (debug)
                {
                    Console.WriteLine("Device-Version: {0}", spi_device.AppVersion);
                    Console.WriteLine("Hex-Version: {0}", hexDataFile.AppVersion);
                }
            }

            if (hexDataFile != null)
            {
                if (debug)
                {
                    Console.WriteLine("");
                    Console.WriteLine("Range-check:");
                    Console.WriteLine("---------------");
                    Console.WriteLine("\t\tDevice\t\tHex");
                    Console.WriteLine("Start-Add:\t0x{0}\t0x{1}", spi_device.StartAddress.ToString("X6"), (hexDataFile.StartAddr / 2).ToString("X6"));
                    Console.WriteLine("End-Add:\t0x{0}\t0x{1}", spi_device.EndAddress.ToString("X6"), (hexDataFile.EndAddr / 2).ToString("X6"));
                }

                //Schriebbarkeitseinschränkungen bzw. Rangecheck
                if (hexDataFile.StartAddr / 2 < spi_device.StartAddress)
                {
                    // The single-string constructor stores the text as the parameter name, so
                    // Main's debug output shows it after the standard out-of-range message.
                    throw new ArgumentOutOfRangeException("Hexfile start address to low.");
                }
                if (hexDataFile.EndAddr / 2 > spi_device.EndAddress)
                {
                    throw new ArgumentOutOfRangeException("Hexfile end address to high.");
                }
            }

            // Raises the core timeout and sleep for the long erase and program operations; the
            // timeout handlers below put sleep back to 2.
            core.SetTimeout(10000);
            core.Sleep = 100;

            spi_device.Sleep = 2;

            if (spi_device.DevType == DeviceType.Detector)
            {
                try
                {
                    // The 1.5-second pause gives the detector time to finish the erase. If the
                    // erase times out, the method returns without programming.
                    spi_device.ErasePage(DetectorFirstAppPageAddress);
                    Thread.Sleep(1500);
                }
                catch (TimeoutException ex)
                {
                    if (debug)
                    {
                        Console.WriteLine(ex.ToString());
                    }
                    core.Sleep = 2;
                    core.SetTimeout(10000);
                    return;
                }
            }
            else
            {
                // Emitters erase every page that the halved hex range touches.
                ErasePages(hexDataFile.StartAddr / 2, hexDataFile.EndAddr / 2);
            }

            // A programming timeout is absorbed here, so Main goes on to CompareChecksum, which
            // reports a checksum that does not match.
            try
            {
                ProgramFlash();
            }
            catch (TimeoutException ex)
            {
                if (debug)
                {
                    Console.WriteLine(ex.ToString());
                }
                core.Sleep = 2;
                core.SetTimeout(10000);
            }
        }

        /// <summary>
        /// Converts the inclusive address range to page numbers by integer division and erases each
        /// page from pageStart to pageEnd. With PageSize 0x400, start 0x1000 and end 0x1FFF, pages
        /// 4 to 7 are erased at 0x1000, 0x1400, 0x1800 and 0x1C00. A page that fails is reported
        /// and skipped, and the loop goes on.
        /// </summary>
        private void ErasePages(uint startAddress, uint endAddress)
        {
            uint pageStart = startAddress / spi_device.PageSize;
            uint pageEnd = endAddress / spi_device.PageSize;

            uint addrStart = pageStart * spi_device.PageSize;
            uint addrEnd = pageEnd * spi_device.PageSize;

            if (debug)
            {
                Console.WriteLine("");
                Console.WriteLine("Erase-Page:");
                Console.WriteLine("  Start:\t 0x{0}\t({1})", addrStart.ToString("X6"), pageStart);
                Console.WriteLine("  End:  \t 0x{0}\t({1})", addrEnd.ToString("X6"), pageEnd);
            }

            spi_device.Sleep = 50;
            core.SetTimeout(10000);

            // The +1 makes the range inclusive, so a range inside one page still erases that page.
            for (uint i = 0; i < pageEnd - pageStart + 1; i++)
            {
                if (verbose)
                {
                    Console.WriteLine("Erase Page {0} = {1}", pageStart + i, (addrStart + i * spi_device.PageSize).ToString("X"));
                }

                try
                {
                    spi_device.ErasePage(addrStart + i * spi_device.PageSize);
                }
                catch (Exception)
                {
                    Console.WriteLine("Error at Erase Page Address {0}.", (addrStart + i * spi_device.PageSize));
                    // After a failed page, the remaining pages run with the shorter sleep of 4
                    // instead of 50.
                    spi_device.Sleep = 4;
                }
            }

            spi_device.Sleep = 4;
        }

        /// <summary>
        /// Writes the whole hex image through the device handler. A TimeoutException goes back to
        /// ProgramHexFile's handler.
        /// </summary>
        private void ProgramFlash()
        {
            try
            {
                spi_device.ProgramFlash(hexDataFile);
            }
            catch (TimeoutException ex)
            {
                throw ex;
            }
        }

        private void WriteSerialNumber()
        {
            spi_device.SetSerialNumber(sn_number);
        }

        /// <summary>
        /// Reads the flash checksum and prints it together with the -k value. Without -k the
        /// comparison is skipped. The device value 0x1A2B is formatted as "00001A2B", and the
        /// string comparison is case-sensitive, so -k must match that upper-case form exactly.
        /// </summary>
        private void CompareChecksum()
        {
            try
            {
                core.SetTimeout(10000);
                var newCheckSum = spi_device.GetFlashChecksum();

                Console.WriteLine("Checksum Compare");
                Console.WriteLine("\tDeviceCheckSum: " + newCheckSum.ToString("X8"));
                Console.WriteLine("\tUpdateCheckSum: " + checksumFromBatch);


                string checkSumFirmware = newCheckSum.ToString("X8");

                if (checksumFromBatch != null && checkSumFirmware != checksumFromBatch)
                {
                    Console.WriteLine("Error: Die Checksummen sind nicht identisch!");
                    Thread.Sleep(2000);
                    // Environment.Exit ends the process here with code 1, so ClosePort and
                    // DeleteTempPath in Main do not run on this path.
                    Environment.Exit(1);
                }
            }
            catch (TimeoutException ex)
            {
                throw ex;
            }
        }

        /// <summary>
        /// Checks that the new firmware runs and that the bootloader can still be re-entered. If
        /// the device is in boot mode, the application is started and the app ID is expected. The
        /// device is then sent back to boot mode, the boot ID is expected, and the boot flag is
        /// cleared when the flash mode reads 0x01. The boot-ID branches end silently if an ID does
        /// not match. The app-ID branches throw FormatException, which Main turns into START_APP,
        /// and set BOOT_FLAG when the flash mode reads 0xfe.
        /// </summary>
        private void TestApp()
        {
            uint deviceId = 0;
            uint deviceIdAfterSwitch = 0;
            byte startmode = 0;

            core.SetTimeout(10000);
            deviceId = spi_device.GetDeviceID();

            switch (deviceId)
            {
                #region Emitter-Flash

                case EmitterBootId:
                    spi_device.StartApp();
                    Thread.Sleep(5000);

                    deviceId = spi_device.GetDeviceID();

                    if (deviceId == EmitterAppId)
                    {
                        spi_device.SetBootMode();

                        Thread.Sleep(5000);
                        deviceIdAfterSwitch = spi_device.GetDeviceID();

                        if (deviceIdAfterSwitch == EmitterBootId)
                        {
                            startmode = spi_device.GetFlashmode();

                            if (startmode == 0x01)
                            {
                                spi_device.ClearBootflag();
                                Thread.Sleep(50);
                            }
                        }
                    }
                    break;

                case EmitterAppId:
                    spi_device.SetBootMode();

                    Thread.Sleep(5000);
                    deviceIdAfterSwitch = spi_device.GetDeviceID();

                    if (deviceIdAfterSwitch == EmitterBootId)
                    {
                        startmode = spi_device.GetFlashmode();

                        if (startmode == 0x01)
                        {
                            spi_device.ClearBootflag();
                            Thread.Sleep(50);
                        }
                        else if (startmode == 0xfe)
                        {
                            error = (int)Program_Error.BOOT_FLAG;
                        }
                    }
                    else
                    {
                        throw new FormatException("Error in Emitter-Application");
                    }
                    break;

                #endregion

                #region Detector-Flash

                case PyroBootId:
                    // The detector boot branches start the app, go back to boot mode and clear the
                    // boot flag, with short pauses between the calls. Only after that do they wait
                    // five seconds and expect the application ID.
                    spi_device.StartApp();
                    Thread.Sleep(500);
                    spi_device.SetBootMode();
                    Thread.Sleep(500);
                    spi_device.ClearBootflag();
                    Thread.Sleep(5000);

                    deviceId = spi_device.GetDeviceID();

                    if (deviceId == PyroAppId)
                    {
                        spi_device.SetBootMode();

                        Thread.Sleep(5000);
                        deviceIdAfterSwitch = spi_device.GetDeviceID();

                        if (deviceIdAfterSwitch == PyroBootId)
                        {
                            startmode = spi_device.GetFlashmode();

                            if (startmode == 0x01)
                            {
                                spi_device.ClearBootflag();
                                Thread.Sleep(50);
                            }
                        }
                    }
                    break;

                case PyroAppId:
                    spi_device.SetBootMode();

                    Thread.Sleep(5000);
                    deviceIdAfterSwitch = spi_device.GetDeviceID();

                    if (deviceIdAfterSwitch == PyroBootId)
                    {
                        startmode = spi_device.GetFlashmode();

                        if (startmode == 0x01)
                        {
                            spi_device.ClearBootflag();
                            Thread.Sleep(50);
                        }
                        else if (startmode == 0xfe)
                        {
                            error = (int)Program_Error.BOOT_FLAG;
                        }
                    }
                    else
                    {
                        throw new FormatException("Error in Detector-Application");
                    }
                    break;

                #endregion

                #region Detector-Thermo

                case ThermoBootId:
                    spi_device.StartApp();
                    Thread.Sleep(500);

                    spi_device.SetBootMode();
                    Thread.Sleep(500);
                    spi_device.ClearBootflag();
                    Thread.Sleep(5000);

                    deviceId = spi_device.GetDeviceID();

                    if (deviceId == ThermoAppId)
                    {
                        spi_device.SetBootMode();

                        Thread.Sleep(5000);
                        deviceIdAfterSwitch = spi_device.GetDeviceID();

                        if (deviceIdAfterSwitch == ThermoBootId)
                        {
                            startmode = spi_device.GetFlashmode();

                            if (startmode == 0x01)
                            {
                                spi_device.ClearBootflag();
                                Thread.Sleep(50);
                            }
                        }
                    }
                    break;

                case ThermoAppId:
                    spi_device.SetBootMode();

                    Thread.Sleep(5000);
                    deviceIdAfterSwitch = spi_device.GetDeviceID();

                    if (deviceIdAfterSwitch == ThermoBootId)
                    {
                        startmode = spi_device.GetFlashmode();

                        if (startmode == 0x01)
                        {
                            spi_device.ClearBootflag();
                            Thread.Sleep(50);
                        }
                        else if (startmode == 0xfe)
                        {
                            error = (int)Program_Error.BOOT_FLAG;
                        }
                    }
                    else
                    {
                        throw new FormatException("Error in Detector-Application");
                    }
                    break;

                #endregion

                // Prints the unexpected ID in decimal before throwing; Main maps the
                // FormatException to START_APP.
                default:
                    Console.WriteLine(deviceId);
                    throw new FormatException("Unknown DeviceID");
            }
        }

        /// <summary>
        /// Restores the core's short sleep and timeout, then leaves the device running its
        /// application unless -s was given. With -s the device stays in whatever mode TestApp left
        /// it.
        /// </summary>
        private void SwitchToApp()
        {
            
            core.Sleep = 2;
            core.SetTimeout(3000);

            if (!stay)
            {
                spi_device.StartApp();
            }
        }

        private void ClosePort()
        {
            // core is always set at this point, because Main calls ClosePort only after
            // AuslesenDevice has created it. The reset and the half-second pause come before the
            // port is closed.
            core.ResetCore();
            Thread.Sleep(500);

            if (serialPort != null)
            {
                if (serialPort.IsOpen)
                {
                    serialPort.Close();
                }
            }
        }

        /// <summary>
        /// The help text lists only -h, -v, -f, -p and -i. The parser also accepts -k, -n, -b, -c,
        /// -d, -s and -q.
        /// </summary>
        private void PrintHelp()
        {
            Console.WriteLine("valsaFen ");
            Console.WriteLine("");
            Console.WriteLine("Syntax: valsaFen <-p port> <-f hexfile> [-i interface] [-h] [-v] ");
            Console.WriteLine("");
            Console.WriteLine("Optionen:");
            Console.WriteLine("\t-h \t\tthis help ");
            Console.WriteLine("\t-v \t\tverbose ");
            Console.WriteLine("\t-f file \tHexfile ");
            Console.WriteLine("\t-p port \tserial port ex. COM1");
            Console.WriteLine("\t-i interface \tspi interface [1-4] (default: 1) ");
            Console.WriteLine("");
            Console.WriteLine("Example: valsaFen -p COM1 -i 1 -f \"Emitter_v1.0.hex\" ");
        }

        /// <summary>
        /// Compares SemVersion instances, including null, default-constructed and malformed ones,
        /// and two System.Version values; none of the results is returned.
        /// </summary>
        private void TestVer()
        {
            SemVersion v = null;
            SemVersion v2 = null;
            SemVersion v3 = new SemVersion();
            SemVersion v4 = new SemVersion("0.0.1");
            SemVersion v5 = new SemVersion("0.0.1");
            SemVersion v6 = new SemVersion("0.0.0.1");
            SemVersion v7 = new SemVersion("0..1.1");


            var result1 = v3.CompareTo(v2);
            var result2 = v4.CompareTo(v5);
            var result3 = v4.CompareTo(v6);
            var result4 = v3.CompareTo(v3);
            var result5 = v6.CompareTo(v);
            var result6 = v3.CompareTo(v2);
            var result7 = v6.CompareTo(v3);
            var result8 = v3.CompareTo(v4);
            var result9 = v4.CompareTo(v7);

            Version a = new Version("0.0.0.1");
            Version b = new Version("0.0.1.0");

            var result10 = a.CompareTo(b);
        }
        #endregion
    }
}
