using ElbeLix.EvalKit.Business.Services.Device.Interfaces;
using ElbeLix.EvalKit.Business.Services.Device.Models;
using ElbeLix.EvalKit.Common.Utils.Enums;
using ElbeLix.EvalKit.Serial.Data.Parameters;
using EvalKitBoard;

namespace Business.Tests
{
    public class DeviceTests
    {
        [Fact]
        public async Task Changed_parameter_is_written_to_the_board_and_the_computed_gain_offset_and_P_R_follow()
        {
            // Link 93 gives this test its own port, apart from the other tests.
            await using var kit = new EvalKit(93);
            var device = await kit.ConnectAsync();
            var channel1 = device.Group(2).ParameterSubGroups[0].Parameters;
            // The offset before the change is kept so the test can see that it follows the new
            // gain.
            var computedOffset = channel1.Parameter("computedOffset").GetValue();

            ((NumericParameter)channel1.Parameter("channel1gain")).Value = 100;
            // The assert below reads the board's memory, so the queued write must arrive there
            // first.
            await kit.SettleAsync();

            // The gain byte of channel 1 sits at 0x2060. With gain 100 the formula below gives 200
            // / (1 + 156/256 × 10 + 0.075) = 200 / 7.16875 ≈ 27.90, checked to 9 places.
            Assert.Equal(100, kit.Board.Memory[0x2060]);
            // CalculationValues/Pyro.xml: (1 + R6 / R5) * R2 / (R1 + (256 - gain) / 256 * 10 + 0.075)
            Assert.Equal(2 * 100 / (1 + 156 / 256.0 * 10 + 0.075), (double)channel1.Parameter("computedGain").GetValue(), 9);
            // The offset is only checked to change, not for its value.
            Assert.NotEqual(computedOffset, channel1.Parameter("computedOffset").GetValue());

            var emitter = device.Group(1).Parameters;
            double i = (double)emitter.Parameter("i").GetValue();
            // r = 5 / i means that u starts at 5, with r = u / i.
            Assert.Equal(5 / i, (double)emitter.Parameter("r").GetValue(), 9);
            ((NumericParameter)emitter.Parameter("u")).Value = 10;
            Assert.Equal(10 * i, (double)emitter.Parameter("p").GetValue(), 9);
            Assert.Equal(10 / i, (double)emitter.Parameter("r").GetValue(), 9);
        }

        [Fact]
        public async Task Polling_reads_the_supplied_voltage_and_the_errors_and_an_error_highlights_its_group()
        {
            await using var kit = new EvalKit(94);
            var device = await kit.ConnectAsync();
            var deviceService = kit.Get<IDeviceService>();
            int errorsChanged = 0;
            ParameterHighlightEventArgs highlighted = null;
            deviceService.ErrorsChanged += (s, e) => errorsChanged++;
            deviceService.ParameterHighlighted += (s, e) => highlighted = e;
            // The core's error register holds the stand-in's answer to the read of the empty slot 4 (1: no board).
            Assert.Equal(new[] { ParameterGroupType.Core }, deviceService.Errors.Select(x => x.ErrorType));

            // The float 9.5 written at 0x1024 is the supplied voltage that polling reads back.
            BitConverter.GetBytes(9.5f).CopyTo(kit.Board.Memory, 0x1024);
            // An error value of 4 at 0x2020 gives the detector an error beside the core's.
            BitConverter.GetBytes((ushort)4).CopyTo(kit.Board.Memory, 0x2020);
            // The test waits until one poll round has picked up both the voltage and the second
            // error.
            await EvalKit.UntilAsync(() => deviceService.Errors.Count == 2 && (double?)device.Group(1).Parameters.Parameter("suppliedvoltage").GetValue() == 9.5);

            Assert.True(errorsChanged > 0);
            Assert.Equal(ParameterGroupType.Detector, deviceService.Errors[1].ErrorType);
            // The description is the register value as text.
            Assert.Equal("4", deviceService.Errors[1].ErrorDescription);
            deviceService.HighlightErrorParameter(ParameterGroupType.Detector);
            // Highlighting by group type points at that group's own errors parameter instance.
            Assert.Same(device.Group(2).Parameters.Parameter("errors"), highlighted.Parameter);
        }

        /// <summary>Notes when it answers a read of the core's error register (Environment.TickCount).</summary>
        sealed class ErrorReadBoard : Board
        {
            /// <summary>
            /// Each entry is a time in ms from Environment.TickCount, and the list is locked both
            /// here and where the test copies it.
            /// </summary>
            public readonly List<int> Reads = new List<int>();

            /// <summary>
            /// Only reads of the error register are recorded, and the answer stays the base
            /// board's.
            /// </summary>
            protected override ushort Read(int address, int length, out byte[] data)
            {
                if (address == ErrorFlag) lock (Reads) Reads.Add(Environment.TickCount);
                return base.Read(address, length, out data);
            }
        }

        [Fact]
        public async Task Polling_restarted_while_a_poll_reads_polls_the_errors_once()
        {
            var board = new ErrorReadBoard();
            await using var kit = new EvalKit(105, board);
            await kit.ConnectAsync();
            List<int> Reads() { lock (board.Reads) return board.Reads.ToList(); }
            // Reads made while connecting are counted so that only later ones are awaited.
            var connected = Reads().Count;

            // The error poll reads the core's error register first, then each board's 50 ms apart: restarted (as a reconnect
            // or a project load restarts it) in between.
            await EvalKit.UntilAsync(() => Reads().Count > connected);
            // The restart comes right after an error read, in the middle of a poll.
            kit.Get<IDevicePollService>().StartPollingData();
            var restarted = Reads().Count;
            // Six reads after the restart give five gaps to check.
            await EvalKit.UntilAsync(() => Reads().Count >= restarted + 6, 30);

            // One timer, started 250 ms after its poll ends; another one left running would read in between.
            var reads = Reads().Skip(restarted).ToList();
            // Each gap must be at least 250 ms. Reads at 1000, 1260 and 1515 pass, but a second
            // timer reading at 1100 would leave a gap of 100 and fail.
            Assert.All(reads.Zip(reads.Skip(1)), x => Assert.True(x.Second - x.First >= 250));
        }
    }
}
