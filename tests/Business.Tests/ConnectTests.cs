using ElbeLix.EvalKit.Business.Services.Device.Interfaces;
using ElbeLix.EvalKit.Common.Utils.Enums;
using ElbeLix.EvalKit.Serial.Data.Parameters;
using EvalKitBoard;

namespace Business.Tests
{
    public class ConnectTests
    {
        [Fact]
        public async Task Connect_reads_the_boards_and_fills_the_type_dropdowns_and_disconnect_keeps_the_groups()
        {
            await using var kit = new EvalKit(91);
            var connection = kit.Get<IDeviceConnectionService>();
            // The port scan writes to every /dev/ttyUSB*: wait until the stand-ins of the other test projects are gone.
            await EvalKit.UntilAsync(() => Directory.GetFiles("/dev", "ttyUSB*").SequenceEqual(new[] { kit.Board.PortName }), 600);

            // The scan gives a port 50 ms (100 ms to connect), its opening included: a try may miss while the code is still cold.
            int count = 0;
            for (int i = 0; i < 5 && count == 0; i++) count = await connection.AvailableDeviceCountAsync();
            Assert.Equal(1, count);
            for (int i = 0; i < 5 && !connection.ConnectedDeviceIsCommunicative; i++) await connection.ConnectToDeviceAsync();
            await kit.SettleAsync();

            var device = kit.Device;
            Assert.True(connection.ConnectedDeviceIsCommunicative);
            Assert.Equal(kit.Board.PortName, connection.ConnectedToPort);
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
            Assert.Same(groups, kit.Device.ParameterGroups);
        }

        /// <summary>Stops answering when told to: a board that is unplugged.</summary>
        sealed class UnpluggedBoard : Board
        {
            public volatile bool Unplugged;

            public override void Send(byte[] frame)
            {
                if (!Unplugged) base.Send(frame);
            }
        }

        [Fact]
        public async Task Connection_lost_when_the_board_stops_answering_is_raised_once_and_leaves_the_device_offline()
        {
            var board = new UnpluggedBoard();
            await using var kit = new EvalKit(92, board);
            await kit.ConnectAsync();
            int lost = 0, stopped = 0;
            kit.Get<IDeviceConnectionService>().ConnectionLost += (s, e) => lost++;
            kit.Get<IOscilloscopeService>().AutoModeStopped += (s, e) => stopped++;

            board.Unplugged = true;
            await EvalKit.UntilAsync(() => lost > 0, 60);
            await EvalKit.UntilAsync(() => stopped > 0);
            await Task.Delay(1500);

            Assert.Equal(1, lost);
            Assert.Equal(1, stopped);
            Assert.False(kit.Device.IsCommunicative);
            Assert.Equal(3, kit.Device.ParameterGroups.Count);
        }
    }
}
