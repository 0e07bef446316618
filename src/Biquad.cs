/*
 * Second-order IIR filter sections, highpass and high shelf, designed by the bilinear transform.
 * The constructor turns a cutoff, Q and gain into normalised coefficients once, and ProcessSample
 * then runs them over samples one at a time, keeping two state values between calls.
 */
using System;

namespace Wave
{
    /// <summary>
    /// The biquad responses that LUFS uses for its K-weighting.
    /// </summary>
    public enum bq
    {
        highpass,
        highshelf
    }

    /// <summary>
    /// Second-order IIR section, transposed direct form II. Fc is a fraction of the sample rate,
    /// e.g. 1500 Hz at 48 kHz is 0.03125.
    /// </summary>
    public class Biquad
    {
        /// <summary>
        /// a0 to a2 are the feedforward coefficients and b1, b2 the feedback ones, all divided by
        /// the leading denominator term so that it is 1; b1 and b2 are subtracted.
        /// </summary>
        private readonly double a0, a1, a2, b1, b2;
        /// <summary>
        /// Delay state carried from one ProcessSample call to the next and starting at zero, so
        /// each signal needs its own instance.
        /// </summary>
        private double z1, z2;

        public Biquad(bq type, double Fc, double Q, double peakGainDB)
        {
            // Linear amplitude of the gain's magnitude: +6 dB and -6 dB both give V of about 2,
            // and the sign picks the shelf branch.
            double V = Math.Pow(10, Math.Abs(peakGainDB) / 20);
            double K = Math.Tan(Math.PI * Fc);
            double norm;
            switch (type)
            {
                case bq.highpass:
                    norm = 1 / (1 + K / Q + K * K);
                    a0 = norm;
                    a1 = -2 * a0;
                    a2 = a0;
                    b1 = 2 * (K * K - 1) * norm;
                    b2 = (1 - K / Q + K * K) * norm;
                    break;
                case bq.highshelf:
                    if (peakGainDB >= 0)
                    {
                        norm = 1 / (1 + K / Q + K * K);
                        a0 = (V + Math.Sqrt(V) / Q * K + K * K) * norm;
                        a1 = 2 * (K * K - V) * norm;
                        a2 = (V - Math.Sqrt(V) / Q * K + K * K) * norm;
                        b1 = 2 * (K * K - 1) * norm;
                        b2 = (1 - K / Q + K * K) * norm;
                    }
                    else
                    {
                        // A cut swaps the boost's numerator and denominator, so -g dB exactly
                        // inverts +g dB.
                        norm = 1 / (V + Math.Sqrt(V) / Q * K + K * K);
                        a0 = (1 + K / Q + K * K) * norm;
                        a1 = 2 * (K * K - 1) * norm;
                        a2 = (1 - K / Q + K * K) * norm;
                        b1 = 2 * (K * K - V) * norm;
                        b2 = (V - Math.Sqrt(V) / Q * K + K * K) * norm;
                    }
                    break;
            }
        }

        public double ProcessSample(double input)
        {
            // Output first, then z1 and z2 are prepared for the next two samples.
            double output = input * a0 + z1;
            z1 = input * a1 + z2 - b1 * output;
            z2 = input * a2 - b2 * output;
            return output;
        }
    }
}
