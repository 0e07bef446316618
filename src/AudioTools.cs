namespace Wave
{
    public static class AudioTools
    {
        /// <summary>
        /// Adds triangular (TPDF) dither of one LSB at the given bit depth, full scale being 1:
        /// the difference of two uniform values, so it spans -1 to +1 LSB. No caller gives the
        /// last argument a meaning, and it is not used.
        /// </summary>
        public static void AddTDPFDither(ref double[] data, int bits, int mode)
        {
            double lsb = 1.0 / System.Math.Pow(2, bits - 1);
            for (int i = 0; i < data.Length; i++)
            {
                data[i] += (RandomGenerator.GetNextDouble() - RandomGenerator.GetNextDouble()) * lsb;
            }
        }
    }

    /// <summary>
    /// Low-pass filter of <see cref="Analysis.SmoothFilter"/>, which only creates it.
    /// </summary>
    public class LowPass
    {
    }
}

namespace Comparator
{
    /// <summary>
    /// Kind of ABX test an <see cref="Wave.ABXResult"/> comes from.
    /// </summary>
    public enum TestType
    {
        ABX
    }
}
