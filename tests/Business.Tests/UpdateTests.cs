/*
 * Checks firmware and installer updates. Packages (.cpf zips holding firmware.json and a firmware
 * file) are written into the Updates folder beside the test binaries. The update service loads
 * them, checks them against the connected boards and runs the flasher for an interface board or
 * dfu-util for the core. RequestUpdateAsync does the shared path: load, connect, check, click the
 * update button and capture the request. It also collects every success or error event, so a test
 * can assert that exactly one outcome was reported. Each test deletes its package in finally.
 */
using System.IO.Compression;
using ElbeLix.EvalKit.Business.Services.Device.Interfaces;
using ElbeLix.EvalKit.Business.Services.Device.Models;
using ElbeLix.EvalKit.Business.Services.Update;
using ElbeLix.EvalKit.Business.Services.Update.Models;
using ElbeLix.EvalKit.Common.Utils.Enums;
using ElbeLix.EvalKit.Serial.Telegrams;
using EvalKitBoard;

namespace Business.Tests
{
    public class UpdateTests
    {
        /// <summary>
        /// The Updates folder under AppContext.BaseDirectory is the one the update service reads
        /// packages and installers from.
        /// </summary>
        static readonly string Updates = Path.Combine(AppContext.BaseDirectory, "Updates");

        // 16 bytes at the first application page of an interface board, and the stand-in's flash checksum after flashing them.
        const string Hex = ":10E00000000102030405060708090A0B0C0D0E0F98\n:00000001FF\n";
        /// <summary>
        /// The bytes 0 to 15, the same data the Hex record carries.
        /// </summary>
        static readonly byte[] HexData = Enumerable.Range(0, 16).Select(i => (byte)i).ToArray();
        /// <summary>
        /// The flash outside the 16 written bytes counts as 0xFF over 2 × (AppEnd − AppStart) − 16
        /// bytes. The written bytes add 0+1+…+15 = 120. The sum is printed as eight uppercase hex
        /// digits, and Package prefixes "0x".
        /// </summary>
        static readonly string HexChecksum = ((uint)(0xFF * (2 * (Board.AppEnd - Board.AppStart) - 16) + HexData.Sum(b => b))).ToString("X8");

        /// <summary>A firmware package in Updates/: the JSON describing it and the firmware file.</summary>
        static string Package(string board, string version, string file, string content, string checksum)
        {
            // Only this package: one that a killed run left would be offered too.
            foreach (var left in Directory.GetFiles(Updates, "*.cpf")) File.Delete(left);
            // The package is named board-version.cpf, for example emitter-1.1.0.cpf.
            var path = Path.Combine(Updates, $"{board}-{version}.cpf");
            using var zip = ZipFile.Open(path, ZipArchiveMode.Create);
            using (var json = new StreamWriter(zip.CreateEntry("firmware.json").Open()))
                json.Write($"{{\"interface\":\"{board}\",\"hardware_min\":\"1.0\",\"hardware_max\":\"2.0\",\"app_version\":\"{version}\",\"filename\":\"{file}\",\"checksum\":\"0x{checksum}\"}}");
            using (var firmware = new StreamWriter(zip.CreateEntry(file).Open()))
                firmware.Write(content);
            return path;
        }

        /// <summary>Loads the packages, connects, and clicks the update button that the check put on the board's software version.</summary>
        static async Task<(FWUpdateRequestedEventArgs Request, List<EventArgs> Results)> RequestUpdateAsync(EvalKit kit, int slot)
        {
            var updates = kit.Get<IUpdateService>();
            // Packages are loaded before connecting so the update check after connecting has them
            // to compare against.
            updates.LoadUpdates();
            var device = await kit.ConnectAsync();
            FWUpdateRequestedEventArgs requested = null;
            var results = new List<EventArgs>();
            // The handlers are attached before the click and the run, so the request and the
            // single outcome are both captured.
            updates.FWUpdateRequested += (s, e) => requested = e;
            updates.FWUpdateSuccess += (s, e) => results.Add(e);
            updates.FWUpdateError += (s, e) => results.Add(e);
            updates.CheckForDeviceUpdates();
            // Slot 0 means the core, whose software version sits on the device itself. Other slots
            // are groups found by interface number.
            var software = (slot == 0 ? device.Parameters : device.Group(slot).Parameters).Parameter("softwareversion");
            Assert.True(software.DisplayWarningMessageAsButton);
            // Across all groups and the core, only the targeted board's software version shows the
            // button.
            Assert.Single(device.ParameterGroups.Select(x => x.Parameters).Append(device.Parameters), x => x.Parameter("softwareversion").DisplayWarningMessageAsButton);
            software.ClickWarningMessage();
            Assert.Same(software, requested.SwParameter);
            return (requested, results);
        }

        [Fact]
        public async Task Interface_board_update_offered_for_a_newer_package_runs_the_flasher_and_reconnects()
        {
            var package = Package("emitter", "1.1.0", "app.hex", Hex, HexChecksum);
            try
            {
                await using var kit = new EvalKit(98);
                var (request, results) = await RequestUpdateAsync(kit, 1);
                // The package's 1.1.0 is newer than the emitter's firmware, so the warning names
                // it.
                Assert.Equal("New firmware 1.1.0 available", request.SwParameter.WarningMessage);

                await kit.Get<IUpdateService>().RunInterfaceFWUpdateAsync(request.SwParameter, request.DeviceInterface);

                Assert.IsType<FirmwareupdateSuccessEventArgs>(Assert.Single(results));
                // The 16 bytes now sit in slot 1's flash at 0xE000, and the slot is back in its
                // application afterwards.
                Assert.Equal(HexData, kit.Board.Flash(1).Skip(0xE000).Take(16));
                Assert.Equal(SlotState.App, kit.Board.State(1));
                Assert.True(kit.Device.IsCommunicative);
            }
            finally
            {
                File.Delete(package);
            }
        }

        [Fact]
        public async Task Failing_flash_of_an_interface_board_reports_the_exit_code_of_the_flasher()
        {
            // A checksum of all zeros does not match what the flash will hold, so the flasher
            // fails after writing.
            var package = Package("emitter", "1.1.0", "app.hex", Hex, "00000000");
            try
            {
                await using var kit = new EvalKit(99);
                var (request, results) = await RequestUpdateAsync(kit, 1);

                await kit.Get<IUpdateService>().RunInterfaceFWUpdateAsync(request.SwParameter, request.DeviceInterface);

                // valsaFen: 1 when the flash checksum is not the expected one.
                Assert.Equal(1, Assert.IsType<FirmwareupdateErrorEventArgs>(Assert.Single(results)).ExitCode);
                // Even after the failed flash, the board is connected and communicative again.
                Assert.True(kit.Device.IsCommunicative);
            }
            finally
            {
                File.Delete(package);
            }
        }

        [Fact]
        public async Task Update_whose_package_is_gone_when_it_runs_reports_the_error_and_leaves_the_board_connected()
        {
            var package = Package("emitter", "1.1.0", "app.hex", Hex, HexChecksum);
            try
            {
                await using var kit = new EvalKit(103);
                var (request, results) = await RequestUpdateAsync(kit, 1);
                // The package is removed after it was offered but before the update runs.
                File.Delete(package);

                await kit.Get<IUpdateService>().RunInterfaceFWUpdateAsync(request.SwParameter, request.DeviceInterface);

                Assert.IsType<FirmwareupdateErrorEventArgs>(Assert.Single(results));
                Assert.True(kit.Device.IsCommunicative);
            }
            finally
            {
                // File.Delete does nothing when the file is already gone, so this cleanup also
                // covers the test that deleted it earlier.
                File.Delete(package);
            }
        }

        [Fact]
        public async Task Board_in_its_bootloader_is_offered_only_the_firmware_of_its_kind()
        {
            // Only a detector package is present, so the emitter in its bootloader must not be
            // offered it.
            var package = Package("detector", "1.1.0", "app.hex", Hex, HexChecksum);
            try
            {
                await using var kit = new EvalKit(104);
                var updates = kit.Get<IUpdateService>();
                updates.LoadUpdates();
                await kit.ConnectAsync();
                // The emitter's application enters its bootloader (flash mode 1); connected again, the app finds it there.
                await kit.Device.Telegram.ExecuteAsync(new WriteDataTelegram(new byte[] { 0x10, 0x28 }, new byte[] { 1 }, 1));
                // The disconnect and reconnect let the connect find slot 1 in its bootloader.
                await kit.Get<IDeviceConnectionService>().DisconnectDeviceAsync();
                var device = await kit.ConnectAsync();
                Assert.True(device.Group(1).IsInBootloader);

                updates.CheckForDeviceUpdates();

                // The emitter in its bootloader is not offered the detector's firmware. The
                // detector group is offered the update.
                Assert.False(device.Group(1).Parameters.Parameter("softwareversion").DisplayWarningMessageAsButton);
                Assert.True(device.Group(2).Parameters.Parameter("softwareversion").DisplayWarningMessageAsButton);
            }
            finally
            {
                File.Delete(package);
            }
        }

        [Fact]
        public async Task Core_board_update_enters_DFU_and_reports_the_failure_of_dfu_util_with_its_exit_code()
        {
            // This core package holds no real DFU image and its checksum is "0". The run is
            // expected to fail in dfu-util.
            var package = Package("core", "2.0.0", "core.dfu", "no firmware", "0");
            try
            {
                await using var kit = new EvalKit(100);
                var (request, results) = await RequestUpdateAsync(kit, 0);
                Assert.Equal(ParameterGroupType.Core, request.DeviceInterface.ParameterGroupType);

                await kit.Get<IUpdateService>().RunInterfaceFWUpdateAsync(request.SwParameter, request.DeviceInterface);

                // dfu-util: 74 (EX_IOERR) when no DFU device is there; leaving DFU mode, with no board in it, does nothing.
                Assert.Equal(74, Assert.IsType<FirmwareupdateErrorEventArgs>(Assert.Single(results)).ExitCode);
                // The core's byte at 0x0028 holds 1, showing the update asked the core to enter
                // DFU before dfu-util ran.
                Assert.Equal(1, kit.Board.Memory[0x0028]);
                Assert.True(kit.Device.IsCommunicative);
            }
            finally
            {
                File.Delete(package);
            }
        }

        [Fact]
        public async Task Newest_installer_in_the_updates_folder_is_offered_when_newer_than_the_program()
        {
            // Three installers: one old version and two newer ones, of which 9.1.0 is the newest.
            var installers = new[] { "SetupV0.0.1.exe", "SetupV9.1.0.exe", "SetupV9.0.5.exe" }.Select(x => Path.Combine(Updates, x)).ToArray();
            await using var kit = new EvalKit();
            var updates = kit.Get<IUpdateService>();
            try
            {
                foreach (var installer in installers) File.WriteAllText(installer, "");

                Assert.True(updates.HasNewerInstallerVersion());
                // The newest is chosen by parsed version, not by file order, and returned with its
                // file name.
                Assert.Equal(new KeyValuePair<string, Version>("SetupV9.1.0.exe", new Version(9, 1, 0)), updates.GetNewestInstallerVersion());

                File.Delete(installers[1]);
                File.Delete(installers[2]);
                // With only SetupV0.0.1.exe left, no installer is newer than the program.
                Assert.False(updates.HasNewerInstallerVersion());
            }
            finally
            {
                // Every installer is deleted again, including ones already removed, so none is
                // offered to later tests.
                foreach (var installer in installers) File.Delete(installer);
            }
        }
    }
}
