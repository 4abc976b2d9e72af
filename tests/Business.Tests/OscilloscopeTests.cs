using ElbeLix.EvalKit.Business.Context;
using ElbeLix.EvalKit.Business.Services.Device.Interfaces;
using ElbeLix.EvalKit.Common.Utils.Enums;
using EvalKitBoard;

namespace Business.Tests
{
    public class OscilloscopeTests
    {
        // The stand-in's pyro channels at gain and offset 128: a square wave of 2048 ± 256 counts, 3.3 V (URefADC) at 4095.
        const double High = 2304 * 3.3 / 4095, Low = 1792 * 3.3 / 4095;

        [Fact]
        public async Task Oscilloscope_streams_a_value_set_each_period_of_the_switched_on_slots_into_the_channel_values_until_stopped()
        {
            await using var kit = new EvalKit(95);
            // Channel 2 at gain 0: a constant signal.
            (await kit.ConnectAsync()).Group(2).ParameterSubGroups[1].Parameters.Single(x => x.Id.EndsWith("gain")).SetValue(0.0);
            await kit.SettleAsync();
            var osci = kit.Get<IOscilloscopeService>();
            var data = kit.Get<IServiceContext>().OsciData;
            int stopped = 0;
            // Counted so the test can check that the stop is announced exactly once.
            osci.AutoModeStopped += (s, e) => stopped++;

            await osci.StartOsciDataAsync();
            Assert.True(osci.OsciIsRunning);
            // Starting sets the byte at 0x102B to 129; stopping clears it along with 0x002B and
            // 0x202B, as checked at the end.
            Assert.Equal(129, kit.Board.Memory[0x102B]);
            // More than 1.5 s of data ensures the last second used below is fully streamed and
            // that peak-to-peak and U have been computed.
            await EvalKit.UntilAsync(() => data.Count > 0 && data[^1].Timestamp > data[0].Timestamp.AddSeconds(1.5) && data[^1].Channel1PtPValue > 0 && data[^1].UValue > 0);
            var channel1 = osci.GetValuesForChannel("channel1", 1, 1, 0);
            var last = data[^1];
            // A period of the default 10 Hz chopper holds some 33 value sets, one every 1000 µs × 3 slots (detector, U, I): the last
            // second's ten periods.
            double perChopperPeriod = data.Count(x => x.Timestamp > last.Timestamp.AddSeconds(-1)) / 10.0;
            await osci.StopOsciDataAsync();

            Assert.Equal(3000, osci.PollRate);
            Assert.InRange(perChopperPeriod, 25, 42);
            // Every channel 1 value is one of the two square-wave levels to within 1e-9, never a
            // value between them.
            Assert.All(channel1, x => Assert.True(Math.Abs(x - High) < 1e-9 || Math.Abs(x - Low) < 1e-9));
            Assert.Equal(High - Low, last.Channel1PtPValue, 9);
            // The RMS of a square wave around its mean cannot exceed half its peak-to-peak.
            Assert.InRange(last.Channel1RMSValue, 0.1, (High - Low) / 2 + 1e-9);
            Assert.Equal(5.0, last.UValue);
            Assert.Equal(5.0 * last.IValue, last.PValue, 9);
            // Gain 0 makes channel 2 constant, so its RMS is zero in every value set.
            Assert.All(data, x => Assert.Equal(0, x.Channel2RMSValue, 6));
            Assert.False(osci.OsciIsRunning);
            Assert.Equal(1, stopped);
            Assert.Equal(new byte[] { 0, 0, 0 }, new[] { kit.Board.Memory[0x002B], kit.Board.Memory[0x102B], kit.Board.Memory[0x202B] });
        }

        [Theory]
        [InlineData(10)]
        [InlineData(0)] // no chopping: a constant signal, ranged on periods of 1 s
        public async Task Auto_range_steps_gain_and_offset_of_each_channel_until_its_raw_values_no_longer_clip(int chopper)
        {
            await using var kit = new EvalKit(96);
            // The chopper frequency is written as two bytes, in the machine's byte order, into the
            // block at 0x1000 before connecting.
            BitConverter.GetBytes((ushort)chopper).CopyTo(kit.Board.Memory, 0x1000 + Board.Frequency);
            var device = await kit.ConnectAsync();
            var osci = kit.Get<IOscilloscopeService>();
            int ranged = 0;
            osci.AutoRangeRunning += (s, e) => ranged++;
            await osci.StartOsciDataAsync();
            // Auto range judges clipping from values, so it starts only once more than 100 value
            // sets are in.
            await EvalKit.UntilAsync(() => osci.ValueCount > 100);

            osci.StartAutoRange();
            // The wait is up to 60 s because, with chopper 0, each range step waits on a 1 s
            // period.
            await EvalKit.UntilAsync(() => ranged == 2 && osci.AutoRangesRunning == 0, 60);

            // Gain and offset start at their maximum (255), where the stand-in's square wave clips at 4095, and step down until the
            // raw values of a chopper period no longer clip; the board holds each channel's last values.
            foreach (var (channel, k) in device.Group(2).ParameterSubGroups.Select((x, k) => (x, k)))
            {
                var values = new[] { "gain", "offset" }.Select(id => (double)channel.Parameters.Single(x => x.Id.EndsWith(id)).GetValue()).ToArray();
                // Channel k's gain is at 0x2060 + 2k and its offset at 0x2061 + 2k.
                Assert.Equal(values, new double[] { kit.Board.Memory[0x2060 + 2 * k], kit.Board.Memory[0x2061 + 2 * k] });
                Assert.True(values.Min() < 255);
                Assert.Equal(ClippingType.None, osci.ClippingOccurs(channel.Id));
            }
        }

        [Fact]
        public async Task Oscilloscope_stops_when_the_connection_is_lost()
        {
            await using var kit = new EvalKit(106);
            await kit.ConnectAsync();
            var osci = kit.Get<IOscilloscopeService>();
            int stopped = 0;
            osci.AutoModeStopped += (s, e) => stopped++;
            await osci.StartOsciDataAsync();
            await EvalKit.UntilAsync(() => osci.ValueCount > 100);

            // The board goes away: the polls fail until the connection is lost, and the oscilloscope stops.
            kit.Board.Dispose();
            // The 30 s allows the failing polls to add up until the connection counts as lost.
            await EvalKit.UntilAsync(() => stopped == 1 && !osci.OsciIsRunning, 30);
        }
    }
}
