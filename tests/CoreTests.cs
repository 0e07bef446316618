using System;
using System.IO;
using System.Linq;
using Xunit;

namespace Wave.Tests
{
    public class CoreTests
    {
        /// <summary>
        /// One period of a 1000 Hz tone at 48000 Hz spans 48 samples; phase is in radians.
        /// </summary>
        internal static double[] Sine(int n, double freq, int rate, double amp, double phase = 0) =>
            Enumerable.Range(0, n).Select(i => amp * Math.Sin(2 * Math.PI * freq * i / rate + phase)).ToArray();

        [Fact]
        public void LufsOfSineAndSilence()
        {
            var lufs = new LUFS();
            // A sine of amplitude 0.1 has an RMS of 0.0707, about -23 dB, hence the window from
            // -24 to -22.
            double loud = lufs.lufs(Sine(48000 * 4, 1000, 48000, 0.1), null, 48000 * 4, 48000, out var momentary, out var shortTerm);
            Assert.InRange(loud, -24, -22);
            Assert.All(momentary.Skip(1), m => Assert.InRange(m, -24, -22));

            double silent = lufs.lufs(new double[48000 * 2], null, 48000 * 2, 48000, out momentary, out shortTerm);
            // Silence floors differently: integrated loudness at -300, every momentary and
            // short-term value at -144.
            Assert.Equal(-300, silent);
            Assert.NotEmpty(momentary);
            Assert.All(momentary, m => Assert.Equal(-144, m));
            Assert.All(shortTerm, m => Assert.Equal(-144, m));
        }

        [Fact]
        public void ResultSurvivesSaveAndXml()
        {
            // 1e-9 checks that tiny values come back exactly.
            var r = new Result { L1 = new[] { 0.5, -0.25, 1e-9 }, R1 = new[] { 1.0 }, gain = -3.01, offset = 42, file1 = "a.wav", freq = 44100 };
            r.file1_spectrumOriginal = new ArrayDouble(new[] { -10.0, -20.0 });
            string dir = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());
            Directory.CreateDirectory(dir);
            try
            {
                Assert.True(r.Save(Path.Combine(dir, "report.html")));
                // Save given an .html path also writes the .dwr read here.
                var loaded = Result.Load(Path.Combine(dir, "report.dwr"));
                Assert.Equal(r.L1, loaded.L1);
                Assert.Equal(r.R1, loaded.R1);
                Assert.Null(loaded.L2);
                Assert.Equal(r.file1_spectrumOriginal.Arr, loaded.file1_spectrumOriginal.Arr);
                Assert.Equal(-3.01, loaded.gain);
                Assert.Equal("a.wav", loaded.file1);
            }
            finally
            {
                Directory.Delete(dir, true);
            }

            var fromXml = Result.LoadXML(r.SaveXML());
            // SaveXML leaves out the left channels and puts them back afterwards.
            Assert.Null(fromXml.L1);
            Assert.Equal(r.R1, fromXml.R1);
            Assert.Equal(42, fromXml.offset);
            Assert.Equal(3, r.L1.Length);
        }

        [Fact]
        public void StatsHelperAndRandomGenerator()
        {
            Assert.Equal(1024, StatsHelper.powerof2(1000));
            // Even an input of 1 rounds up to 2.
            Assert.Equal(2, StatsHelper.powerof2(1));
            Assert.Equal(new[] { 2, 2, 3, 5 }, StatsHelper.findFactors(60));
            Assert.Empty(StatsHelper.findFactors(1));

            var values = Enumerable.Range(0, 2000).Select(_ => RandomGenerator.GetNextDouble()).ToArray();
            Assert.All(values, v => Assert.InRange(v, 0, 1));
            // For 2000 uniform values the mean strays by about 0.0065, so 0.45 to 0.55 leaves
            // ample room.
            Assert.InRange(values.Average(), 0.45, 0.55);
            Assert.True(Enumerable.Range(0, 100).Select(_ => RandomGenerator.GetNext()).Distinct().Count() > 90);
        }
    }
}
