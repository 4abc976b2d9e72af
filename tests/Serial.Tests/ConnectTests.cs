/*
 * Checks connecting to the test board through the registered EvalKit services, and building a
 * device offline. The first test connects, reads every parameter, and checks the core values and
 * the three interface groups with their sub-groups. It also checks that the shipped catalog files
 * fill the type dropdowns. The second test builds a dummy device from the same catalogs and checks
 * its default groups and the selection behaviour of the board tree.
 */
using ElbeLix.EvalKit.Common.Utils.Enums;
using ElbeLix.EvalKit.Serial.CatalogFileModels;
using ElbeLix.EvalKit.Serial.Core;
using ElbeLix.EvalKit.Serial.Data.Parameters;
using EvalKitBoard;
using LanriRen.Serial.Devices;
using LanriRen.Serial.Devices.Implementation;
using LanriRen.Serial.Sockets;
using LanriRen.Serial.Telegrams;
using Microsoft.Extensions.DependencyInjection;
using static Serial.Tests.EvalKit;

namespace Serial.Tests
{
    public class ConnectTests
    {
        [Fact]
        public async Task Connect_finds_the_board_and_fills_core_emitter_and_detector_groups_from_the_files_and_the_board()
        {
            using var board = new Board();
            board.Start(81);
            await using var services = Services();
            var manager = services.GetRequiredService<IEvalKitDeviceManager>();
            // One manager object serves both the EvalKit interface and the generic serial device
            // interface.
            Assert.Same(manager, services.GetRequiredService<ISerialDeviceManager>());
            // The port is listed before any device is fetched for it.
            Assert.Contains(board.PortName, manager.OpenDeviceNames);

            var device = await ConnectAsync(services, board.PortName);

            // Every telegram queued while connecting has been answered.
            Assert.Equal(0, services.GetRequiredService<ISerialTelegramServiceWorkerStatus>().WaitingCount);
            Assert.Equal((double)Board.CoreId, device.Parameters.Parameter("deviceid").GetValue());
            Assert.Equal("1.0.0", device.Parameters.Parameter("softwareversion").GetValue());
            // Line breaks split the list, and removing empty entries keeps a CR LF pair from
            // adding blanks; interface 4 holds no board and shows a dash.
            Assert.Equal(new[] { "Emitter : Interface 1", "Pyro : Interface 2", "Thermopile : Interface 3", "- : Interface 4" },
                ((string)device.Parameters.Parameter("connecteddevices").GetValue()).Split(new[] { '\n', '\r' }, StringSplitOptions.RemoveEmptyEntries));
            // Only three groups: the empty interface 4 gets none.
            Assert.Equal(new[] { ParameterGroupType.Emitter, ParameterGroupType.Detector, ParameterGroupType.Detector }, device.ParameterGroups.Select(x => x.ParameterGroupType));
            Assert.Equal(12.0, device.Group(1).Parameters.Parameter("suppliedvoltage").GetValue());
            var pyro = device.Group(2);
            Assert.Equal(new[] { "channel1", "channel2" }, pyro.ParameterSubGroups.Select(x => x.Id));
            // Sub-group index 1 is channel2, whose gain the board reports as 128.
            Assert.Equal(128.0, pyro.ParameterSubGroups[1].Parameters.Parameter("channel2gain").GetValue());
            // The thermopile in interface 3 has four channels and a ptc sub-group.
            Assert.Equal(new[] { "channel1", "channel2", "channel3", "channel4", "ptc" }, device.Group(3).ParameterSubGroups.Select(x => x.Id));

            // The shipped catalogs fit the stand-in's boards: the pyro detector and the emitter get their type to choose.
            manager.AddDataToTypeParameter(device.ParameterGroups, Catalogs<DetectorCatalog>("DetectorCatalogs"), ParameterGroupType.Detector, "detectortype", false);
            manager.AddDataToTypeParameter(device.ParameterGroups, Catalogs<EmitterCatalog>("EmitterCatalogs"), ParameterGroupType.Emitter, "emittertype", false);
            Assert.Contains("PYD-2CH", ((StringValueDropdownParameter)pyro.Parameters.Parameter("detectortype")).ValidValues.Keys);
            // The thermopile's dropdown has exactly one entry.
            Assert.Single(((StringValueDropdownParameter)device.Group(3).Parameters.Parameter("detectortype")).ValidValues);
            Assert.Contains("EMIR-1", ((StringValueDropdownParameter)device.Group(1).Parameters.Parameter("emittertype")).ValidValues.Keys);
            await manager.CloseDeviceAsync(board.PortName);
        }

        [Fact]
        public async Task Dummy_device_builds_the_default_emitter_and_four_channel_detector_offline()
        {
            await using var services = Services();
            var manager = services.GetRequiredService<IEvalKitDeviceManager>();
            // As DeviceConnectionService/ProjectSettingsService build it: a device context named "none".
            var args = new SerialDevice.Args(new SerialDeviceContext(manager, services.GetRequiredService<ISerialTelegramServiceWorkerStatus>(), "none"),
                services.GetRequiredService<ISerialSocketManager>(), services.GetRequiredService<ISerialTelegramServiceFactory>());

            var device = (IEvalKitDevice)manager.CreateDummyDevice(args, Catalogs<EmitterCatalog>("EmitterCatalogs"), Catalogs<DetectorCatalog>("DetectorCatalogs"), true);

            // Built without a port, so it cannot talk to a board.
            Assert.False(device.IsCommunicative);
            Assert.Equal("Core board", device.DisplayName);
            // The core parameters exist even though nothing is read.
            Assert.NotNull(device.Parameters.Parameter("automodestartaddress1"));
            Assert.Contains(device.ParameterGroups[0].Parameters, x => x.Id == "power");
            // The board tree: a parameter row selected in a group without sub-groups keeps its selection and selects the group.
            device.ParameterGroups[0].DisplayParameterSubGroups.Single(x => x.Parameter.Id == "power").IsSelected = true;
            Assert.True(device.ParameterGroups[0].DisplayParameterSubGroups.Single(x => x.Parameter.Id == "power").IsSelected);
            Assert.True(device.ParameterGroups[0].IsSelected);
            // Group 1 of the dummy is the four-channel detector with its ptc sub-group.
            Assert.Equal(new[] { "channel1", "channel2", "channel3", "channel4", "ptc" }, device.ParameterGroups[1].ParameterSubGroups.Select(x => x.Id));
            Assert.Contains("channel4offset", device.ParameterGroups[1].ParameterSubGroups[3].Parameters.Select(x => x.Id));
            // The detector type dropdown holds an empty key and the pyro type from the catalogs.
            Assert.Equal(new[] { "", "PYD-2CH" }, ((StringValueDropdownParameter)device.ParameterGroups[1].Parameters.Parameter("detectortype")).ValidValues.Keys);
        }
    }
}
