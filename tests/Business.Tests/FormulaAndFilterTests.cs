/*
 * Checks the oscilloscope service's formula parser and evaluator and the filters of a detector
 * channel, with no board connected. The formula test puts OsciDataModel rows straight into the
 * service context's OsciData and reads the computed channel back. The filter test does the same
 * with generated sine waves. Each test builds its own kit and disposes it through await using.
 */
using ElbeLix.EvalKit.Business.Context;
using ElbeLix.EvalKit.Business.Services.Device.Interfaces;
using ElbeLix.EvalKit.Business.Services.Device.Models;
using ElbeLix.EvalKit.Business.Services.ProjectSettings;
using ElbeLix.EvalKit.Business.Services.ProjectSettings.Models;

namespace Business.Tests
{
    public class FormulaAndFilterTests
    {
        [Fact]
        public async Task Formulas_of_channel_names_numbers_and_operators_with_closed_brackets_are_valid()
        {
            await using var kit = new EvalKit();
            var osci = kit.Get<IOscilloscopeService>();

            // The accepted forms include a leading minus, a number in exponent notation, and names
            // such as ch1rms, ch2ptp, u, i and ptc.
            Assert.All(new[] { "ch1*2", "(ch1+ch2)/2", "-ch1", "ch1rms-ch2ptp", "u*i", "1.5e-3*ptc" }, x => Assert.True(osci.FormulaIsValid(x), x));
            // In order, these are refused for an unclosed bracket, a leading plus, a trailing
            // operator, a doubled operator and an unknown name.
            Assert.All(new[] { "(ch1+ch2", "+ch1", "ch1*", "ch1**2", "ch1/abc" }, x => Assert.False(osci.FormulaIsValid(x), x));
            // A long number that ends in a letter is refused at once.
            var longNumber = Task.Run(() => osci.FormulaIsValid(new string('1', 40) + "x"));
            // The check runs on a worker task with a 10 s limit, so a parser that hangs fails the
            // test instead of blocking the run.
            Assert.True(longNumber.Wait(TimeSpan.FromSeconds(10)) && !longNumber.Result);
        }

        [Fact]
        public async Task Formula_channel_is_computed_from_the_channel_values()
        {
            await using var kit = new EvalKit();
            var osci = kit.Get<IOscilloscopeService>();
            // Traced through the formula below, the two rows give (1+2)*5 = 15 and (3+4.5)*5 =
            // 37.5.
            kit.Get<IServiceContext>().OsciData.AddRange(new[]
            {
                new OsciDataModel { Channel1Value = 1, Channel2Value = 2, UValue = 5 },
                new OsciDataModel { Channel1Value = 3, Channel2Value = 4.5, UValue = 5 }
            });

            osci.SetOsciSettingsModel(new OscilloscopeSettingsModel { Formula1 = "(ch1+ch2)*u" }, 2);

            Assert.Equal(new[] { 15.0, 37.5 }, osci.GetValuesForChannel("Formula", 2, 1, 0));
        }

        [Fact]
        public async Task Filter_types_of_a_channel_pass_and_stop_what_they_name()
        {
            await using var kit = new EvalKit();
            // Loading the defaults builds the offline device, so kit.Device and its channel1 group
            // exist without a board.
            kit.Get<IProjectSettingsService>().LoadDefaultSettings();
            var osci = kit.Get<IOscilloscopeService>();
            var channel1 = kit.Device.GetAllParameterGroups().Single(x => x.Id == "channel1").Parameters;
            // rate is samples per second when PollRate is in µs per sample. For example, a
            // PollRate of 3000 gives rate ≈ 333.3, low ≈ 6.67 and high ≈ 13.33.
            double rate = 1e6 / osci.PollRate, low = rate / 50, high = rate / 25;
            channel1.Parameter("lowerCutoffFrequency").SetValue(low);
            channel1.Parameter("upperCutoffFrequency").SetValue(high);

            // Amplitude of a sine of the frequency after the channel's filter, once it has settled.
            double Amplitude(int filterType, double frequency)
            {
                channel1.Parameter("filtertype").SetValue((double)filterType);
                var data = kit.Get<IServiceContext>().OsciData;
                data.Clear();
                data.AddRange(Enumerable.Range(0, 3000).Select(i => new OsciDataModel { Channel1Value = Math.Sin(2 * Math.PI * frequency * i / rate) }));
                // The first 2000 of the 3000 samples are dropped so the filter's start-up
                // transient is gone, and half the remaining peak-to-peak is the amplitude.
                var values = osci.GetValuesForChannel("channel1", 1, 1, 0).Skip(2000).ToList();
                return (values.Max() - values.Min()) / 2;
            }

            // middle is the geometric mean of the cutoffs, about 9.43 in the example above. slow
            // and fast lie far below low and far above high.
            double slow = rate / 500, middle = Math.Sqrt(low * high), fast = rate / 8;
            // Type -1 passes both frequencies unchanged, with amplitude 1 to two decimal places.
            Assert.All(new[] { Amplitude(-1, slow), Amplitude(-1, fast) }, x => Assert.Equal(1, x, 2));
            Assert.True(Amplitude(0, slow) > 0.95 && Amplitude(0, fast) < 0.05, "lowpass");
            Assert.True(Amplitude(1, fast) > 0.85 && Amplitude(1, slow) < 0.05, "highpass");
            Assert.True(Amplitude(2, middle) > 0.95 && Amplitude(2, slow) < 0.2 && Amplitude(2, fast) < 0.2, "bandpass");
            Assert.True(Amplitude(3, middle) < 0.05 && Amplitude(3, slow) > 0.9 && Amplitude(3, fast) > 0.9, "bandstop");
        }
    }
}
