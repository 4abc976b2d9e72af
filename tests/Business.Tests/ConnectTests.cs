using ElbeLix.EvalKit.Business.Services.Device.Interfaces;
using ElbeLix.EvalKit.Common.Utils.Enums;
using ElbeLix.EvalKit.Serial.Data.Parameters;
using EvalKitBoard;

namespace Business.Tests
{
    public class ConnectTests
    {
        [Fact]
        public async Task Connect_reads_the_boards_and_fills_the_type_dropdowns_disconnect_keeps_the_groups_and_the_scan_finds_the_board()
        {
            await using var kit = new EvalKit(91);
            var connection = kit.Get<IDeviceConnectionService>();

            // By its port name, as the device dialog connects when more than one board answers the scan.
            var device = await kit.ConnectAsync();

            Assert.True(connection.ConnectedDeviceIsCommunicative);
            Assert.Equal(kit.Board.PortName, connection.ConnectedToPort);
            // The three slots: one emitter and two detectors.
            Assert.Equal(new[] { ParameterGroupType.Emitter, ParameterGroupType.Detector, ParameterGroupType.Detector }, device.ParameterGroups.Select(x => x.ParameterGroupType));
            Assert.Equal(12.0, device.Group(1).Parameters.Parameter("suppliedvoltage").GetValue());
            Assert.Equal(128.0, device.Group(2).ParameterSubGroups[1].Parameters.Parameter("channel2gain").GetValue());
            Assert.Equal(2, ((StringValueDropdownParameter)device.Group(2).Parameters.Parameter("detectortype")).ValidValues.Count);
            Assert.Single(((StringValueDropdownParameter)device.Group(3).Parameters.Parameter("detectortype")).ValidValues);
            Assert.Equal(2, ((StringValueDropdownParameter)device.Group(1).Parameters.Parameter("emittertype")).ValidValues.Count);

            var groups = device.ParameterGroups;
            await connection.DisconnectDeviceAsync();

            Assert.False(connection.ConnectedDeviceIsCommunicative);
            Assert.Equal("none", connection.ConnectedToPort);
            // The disconnect keeps the same list of groups, not a copy.
            Assert.Same(groups, kit.Device.ParameterGroups);

            // The port scan writes to every /dev/ttyUSB*: wait until the stand-ins of the other test projects are gone. Then it finds
            // the board and connects on its first call: it gives a port 50 ms, which the serial path's first run in a process
            // (the runtime compiling it, some 55 ms here) would take up.
            await EvalKit.UntilAsync(() => Directory.GetFiles("/dev", "ttyUSB*").SequenceEqual(new[] { kit.Board.PortName }), 600);
            // Counts 1 only when the board's port is the sole ttyUSB device.
            Assert.Equal(1, await connection.AvailableDeviceCountAsync());
            await connection.ConnectToDeviceAsync();

            Assert.True(connection.ConnectedDeviceIsCommunicative);
            Assert.Equal(kit.Board.PortName, connection.ConnectedToPort);
        }

        /// <summary>Stops answering when told to: a board that is unplugged.</summary>
        sealed class UnpluggedBoard : Board
        {
            /// <summary>
            /// Volatile: the test sets it while the board sends from elsewhere.
            /// </summary>
            public volatile bool Unplugged;

            public override void Send(byte[] frame)
            {
                if (!Unplugged) base.Send(frame);
            }
        }

        [Theory]
        [InlineData(false)]
        [InlineData(true)]
        public async Task Connection_lost_when_the_board_stops_answering_or_is_pulled_is_raised_once_and_leaves_the_device_offline(bool pulled)
        {
            var board = new UnpluggedBoard();
            // The subclass is passed in, so it is the board that the kit starts.
            await using var kit = new EvalKit(92, board);
            await kit.ConnectAsync();
            int lost = 0, stopped = 0;
            kit.Get<IDeviceConnectionService>().ConnectionLost += (s, e) => lost++;
            kit.Get<IOscilloscopeService>().AutoModeStopped += (s, e) => stopped++;

            // Pulled: the port is gone (its pty closed, its link removed); else it stays open and silent.
            if (pulled) board.Dispose();
            else board.Unplugged = true;
            // A value changed as the board goes: its write fails, which must not end the program.
            ((NumericParameter)kit.Device.Group(2).ParameterSubGroups[0].Parameters.Parameter("channel1gain")).Value = 100;
            // The loss may take longer to show: up to 60 s here, against the default 10 s for the
            // stop.
            await EvalKit.UntilAsync(() => lost > 0, 60);
            await EvalKit.UntilAsync(() => stopped > 0);
            // 1.5 s more, so a second raise of either event would be counted before the asserts.
            await Task.Delay(1500);

            Assert.Equal(1, lost);
            Assert.Equal(1, stopped);
            Assert.False(kit.Device.IsCommunicative);
            // The groups stay after the loss, offline.
            Assert.Equal(3, kit.Device.ParameterGroups.Count);
        }
    }
}
