using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using ElbeLix.EvalKit.Serial.Telegrams;

namespace ElbeLix.EvalKit.Business.Services.Update
{
    /// <summary>
    /// Flashes the boards: an interface board with the flasher valsaFen shipped beside the program (over the core board's
    /// serial port), the core board over USB DFU with dfu-util. Raises FirmwareupdateError (exit code, output of the tool)
    /// or SuccessfulFirmwareUpdate.
    /// </summary>
    public class FirmwareUpdateService : ServiceBase, IFirmwareUpdateService
    {
        /// <summary>
        /// Started by name, not by a full path.
        /// </summary>
        private const string DfuUtil = "dfu-util";

        public FirmwareUpdateService(Args args) : base(args)
        {
        }

        public async Task SetDeviceIntoDFUModeAsync()
        {
            // Does nothing without a connected, communicative device, and the telegram's result is
            // not checked.
            if (ServiceContext.ConnectedDevice?.IsCommunicative ?? false)
            {
                // FLASH_MODE of the core board: it restarts in its USB DFU bootloader, as an interface board enters its bootloader.
                await ServiceContext.ConnectedDevice.Telegram.ExecuteAsync(new WriteDataTelegram(new byte[] { 0x00, 0x28 }, new byte[] { 0x01 }, 1));
            }
        }

        public async Task SetDeviceIntoApplicationModeAsync()
        {
            // Uses RunAsync, not RunAndReportAsync, so a failed listing or no board in DFU mode
            // ends quietly without an error event.
            var (exitCode, output) = await RunAsync(DfuUtil, "-l");
            if (exitCode != 0 || !DevicesInDFUMode(output).Any())
            {
                return;
            }

            // Detach and reset: the board leaves its bootloader and starts its application.
            await RunAndReportAsync(DfuUtil, false, "-e", "-R");
        }

        public async Task<List<string>> GetDevicesInDFUModeAsync()
        {
            // A failed listing still raises FirmwareupdateError, and only lines starting with
            // "Found DFU" are returned.
            return DevicesInDFUMode(await RunAndReportAsync(DfuUtil, false, "-l")).ToList();
        }

        public async Task UpdateCoreFirmwareAsync(string file)
        {
            // Downloads to alternate setting 0 and resets the board afterwards; success is
            // reported.
            await RunAndReportAsync(DfuUtil, true, "-a", "0", "-D", file, "-R");
        }

        public async Task UpdateInterfaceFirmwareAsync(string file, string comPort, int interfaceNumber, string checksum)
        {
            // The flasher is a .dll beside the program, so RunAsync starts it through the dotnet
            // host.
            await RunAndReportAsync(Path.Combine(AppContext.BaseDirectory, "valsaFen.dll"), true,
                "-p", comPort, "-i", interfaceNumber.ToString(), "-f", file, "-k", checksum);
        }

        private static IEnumerable<string> DevicesInDFUMode(string dfuUtilListing)
        {
            // Lines keep a trailing '\r' when the tool writes CRLF, and the prefix must match at
            // the very start of a line.
            return dfuUtilListing.Split('\n').Where(x => x.StartsWith("Found DFU"));
        }

        /// <summary>
        /// Runs the tool and returns its output; a failure comes back as FirmwareupdateError with its exit code, a success as
        /// SuccessfulFirmwareUpdate if asked for.
        /// </summary>
        private async Task<string> RunAndReportAsync(string tool, bool reportSuccess, params string[] arguments)
        {
            var (exitCode, output) = await RunAsync(tool, arguments);
            if (exitCode != 0)
            {
                ServiceContext.TriggerFirmwareupdateError(this, exitCode, output);
            }
            else if (reportSuccess)
            {
                ServiceContext.TriggerSuccessfulFirmwareUpdate(this, output);
            }
            return output;
        }

        /// <summary>
        /// Runs a program (a .dll with the dotnet host) in the folder of the program and returns its exit code and output;
        /// -1 if it could not be started.
        /// </summary>
        private static async Task<(int ExitCode, string Output)> RunAsync(string tool, params string[] arguments)
        {
            // The ".dll" test is case-sensitive; any other name is started directly.
            var startInfo = new ProcessStartInfo(tool.EndsWith(".dll") ? "dotnet" : tool)
            {
                WorkingDirectory = AppContext.BaseDirectory,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                UseShellExecute = false,
                CreateNoWindow = true
            };
            if (tool.EndsWith(".dll"))
            {
                // The dotnet host takes the assembly path as its first argument, before the tool's
                // own.
                startInfo.ArgumentList.Add(tool);
            }
            foreach (var argument in arguments)
            {
                startInfo.ArgumentList.Add(argument);
            }

            try
            {
                using var process = Process.Start(startInfo)!;
                // Both pipes are drained while the process runs, because reading one only after
                // exit can block once the other's buffer fills.
                var output = process.StandardOutput.ReadToEndAsync();
                var error = process.StandardError.ReadToEndAsync();
                await process.WaitForExitAsync();
                return (process.ExitCode, (await output) + (await error));
            }
            catch (Win32Exception ex)
            {
                // Thrown when the program cannot be started, for example when it is not found.
                return (-1, $"{tool}: {ex.Message}");
            }
        }
    }
}
