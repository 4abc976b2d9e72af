using ElbeLix.EvalKit.Business.Context;
using ElbeLix.EvalKit.Business.Services.Device.Interfaces;
using ElbeLix.EvalKit.Common.Utils.Enums;
using ElbeLix.EvalKit.Serial.Data.Parameters;
using LanriRen.Serial.Devices;

namespace Business.Tests
{
    public class OscilloscopeTests
    {
        // The stand-in's pyro channels at gain and offset 128: a square wave of 2048 ± 256 counts, 3.3 V (URefADC) at 4095.
        const double High = 2304 * 3.3 / 4095, Low = 1792 * 3.3 / 4095;

        /// <summary>Connects and sets the chopper frequency to 1 Hz: a period of the light holds some 40 frames of the stand-in, and an
        /// auto range step, which looks at the last period, sees the values that follow its gain or offset (written behind the polling).</summary>
        static async Task<IEvalKitDevice> ChopSlowlyAsync(EvalKit kit)
        {
            var device = await kit.ConnectAsync();
            ((NumericParameter)device.Group(1).Parameters.Parameter("frequency")).Value = 1;
            await kit.SettleAsync();
            return device;
        }

        [Fact]
        public async Task Oscilloscope_streams_frames_into_the_channel_values_until_stopped()
        {
            await using var kit = new EvalKit(95);
            await ChopSlowlyAsync(kit);
            var osci = kit.Get<IOscilloscopeService>();
            var data = kit.Get<IServiceContext>().OsciData;
            int stopped = 0;
            osci.AutoModeStopped += (s, e) => stopped++;

            await osci.StartOsciDataAsync();
            Assert.True(osci.OsciIsRunning);
            Assert.Equal(129, kit.Board.Memory[0x102B]);
            await EvalKit.UntilAsync(() => osci.ValueCount > 30 && data[^1].Channel1PtPValue > 0 && data[^1].UValue > 0);
            var channel1 = osci.GetValuesForChannel("channel1", 1, 1, 0);
            var last = data[^1];
            await osci.StopOsciDataAsync();

            Assert.All(channel1, x => Assert.True(Math.Abs(x - High) < 1e-9 || Math.Abs(x - Low) < 1e-9));
            Assert.Equal(High - Low, last.Channel1PtPValue, 9);
            Assert.InRange(last.Channel1RMSValue, 0.1, (High - Low) / 2 + 1e-9);
            Assert.Equal(5.0, last.UValue);
            Assert.Equal(5.0 * last.IValue, last.PValue, 9);
            Assert.False(osci.OsciIsRunning);
            Assert.Equal(1, stopped);
            Assert.Equal(new byte[] { 0, 0, 0 }, new[] { kit.Board.Memory[0x002B], kit.Board.Memory[0x102B], kit.Board.Memory[0x202B] });
        }

        [Fact]
        public async Task Auto_range_steps_gain_and_offset_of_each_channel_until_its_raw_values_no_longer_clip()
        {
            await using var kit = new EvalKit(96);
            var device = await ChopSlowlyAsync(kit);
            var osci = kit.Get<IOscilloscopeService>();
            int ranged = 0;
            osci.AutoRangeRunning += (s, e) => ranged++;
            await osci.StartOsciDataAsync();
            await EvalKit.UntilAsync(() => osci.ValueCount > 10);

            osci.StartAutoRange();
            await EvalKit.UntilAsync(() => ranged == 2 && osci.AutoRangesRunning == 0, 60);

            // Gain and offset start at their maximum (255), where the stand-in's square wave clips at 4095, and step down until the
            // raw values no longer clip; the board holds each channel's last values.
            foreach (var (channel, k) in device.Group(2).ParameterSubGroups.Select((x, k) => (x, k)))
            {
                var values = new[] { "gain", "offset" }.Select(id => (double)channel.Parameters.Single(x => x.Id.EndsWith(id)).GetValue()).ToArray();
                Assert.Equal(values, new double[] { kit.Board.Memory[0x2060 + 2 * k], kit.Board.Memory[0x2061 + 2 * k] });
                Assert.True(values.Min() < 255);
                Assert.Equal(ClippingType.None, osci.ClippingOccurs(channel.Id));
            }
        }
    }
}
