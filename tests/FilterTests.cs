using System;
using System.Linq;
using MathNet.Filtering;
using Xunit;

namespace Wave.Tests
{
    public class FilterTests
    {
        /// <summary>
        /// RMS of the second half of a tone passed through the filter, relative to the tone's.
        /// </summary>
        private static double Gain(OnlineFilter filter, double freq, int rate)
        {
            var tone = CoreTests.Sine(rate, freq, rate, 1);
            var output = tone.Select(filter.ProcessSample).Skip(rate / 2).ToArray();
            return Math.Sqrt(output.Select(x => x * x).Average() * 2);
        }

        [Fact]
        public void LufsFiltersPassAndStop()
        {
            Assert.InRange(Gain(LUFS.get_highpassIIR(48000, 100, 200, 40), 2000, 48000), 0.95, 1.05);
            double g1 = Gain(LUFS.get_highpassIIR(48000, 100, 200, 40), 30, 48000);
            Assert.True(g1 < 0.01, "hp " + g1);

            // The upper edge lands past Nyquist, which must still give a working filter.
            var passband = LUFS.get_passbandIIR(48000, 500, 500, 20000, 8000, 40);
            Assert.InRange(Gain(passband, 3000, 48000), 0.9, 1.1);
            double g2 = Gain(LUFS.get_passbandIIR(48000, 500, 500, 20000, 8000, 40), 100, 48000);
            Assert.True(g2 < 0.05, "bp " + g2);

            // An upper edge below Nyquist rolls the band pass off above it.
            double g3 = Gain(LUFS.get_passbandIIR(48000, 100, 900, 5000, 500, 20), 12000, 48000);
            Assert.True(g3 < 0.3, "bp upper " + g3);

            // A band stop stops between its edges and passes on both sides of them.
            Func<double, double> stop = f => Gain(LUFS.get_stopbandIIR(48000, 1000, 500, 4000, 500, 20), f, 48000);
            Assert.True(stop(2500) < 0.1, "bs " + stop(2500));
            Assert.InRange(stop(100), 0.95, 1.05);
            Assert.InRange(stop(10000), 0.95, 1.05);
        }
    }
}
