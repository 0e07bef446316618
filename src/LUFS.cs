/*
 * Measures loudness of a mono or stereo signal on the LUFS scale, and builds Butterworth IIR
 * filters for callers. lufs weights each channel with a shelf and a high-pass stage, takes the
 * mean square of 0.4 s blocks advanced every 0.1 s (momentary), then applies a -70 absolute gate
 * and a relative gate 10 below the gated mean, over a 30-block window for short-term values and
 * over the whole signal for the integrated result it returns. The static get_*IIR helpers
 * normalise frequencies to Nyquist and hand MathNet's Butterworth coefficients to an
 * OnlineIirFilter.
 */
using MathNet.Filtering;
using MathNet.Filtering.Butterworth;
using MathNet.Filtering.IIR;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Wave
{
    public class LUFS
    {
        /// <summary>
        /// len is the sample count to scan and freq the sample rate; R may be null for mono. The
        /// output arrays hold one entry per block, e.g. 10 s at 48 kHz gives 97 blocks, since the
        /// last block must start no later than len minus 19200.
        /// </summary>
        public double lufs(double[] L, double[] R, int len, int freq, out double[] momentary, out double[] shortTerm)
        {
            // Each channel has its own filter pair because the stages keep state between samples;
            // the filters run on through successive blocks without reset, so with 75% overlap most
            // samples pass through them up to four times.
            var filterH = new Biquad(bq.highshelf, 1500 / (double)freq, 0.5, 4);
            var filterH1 = new Biquad(bq.highshelf, 1500 / (double)freq, 0.5, 4);

            var filter = new Biquad(bq.highpass, 37.5 / freq, 0.48, 0);
            var filter1 = new Biquad(bq.highpass, 37.5 / freq, 0.48, 0);

            int gate = (int)(freq * 0.4);
            int step = (int)(freq * 0.1);

            int length = (int)((double)len / freq / 0.1);
            
            double[] lLUFs = new double[length];
            momentary = new double[length];
            shortTerm = new double[length];

            int kj = 0;

            for (int i = 0; i < len; i += step)
            {
                if ((i + gate) > len)
                    break;
                double sum = 0;
                int count = 0;

                for (int j = i; j < i + gate && j < L.Length; j++)
                {
                    var LF = filter.ProcessSample(filterH.ProcessSample(L[j]));
                    sum += LF * LF;
                    count++;

                    // count counts L samples only, so with R present the mean square is the sum of
                    // both channels' mean squares.
                    if (R != null)
                    {
                        LF = filter1.ProcessSample(filterH1.ProcessSample(R[j]));
                        sum += LF * LF;
                    }
                }
                // The -0.691 offset converts the mean square into LUFS. A zero sum gives
                // -Infinity, which is caught with NaN below.
                var final = -0.691 + 10.0 * Math.Log10(sum / count);
                momentary[kj] = final;
                lLUFs[kj] = sum / count;
                
                // Silent blocks report -144 here but keep a zero power in lLUFs.
                if (double.IsNaN(momentary[kj]) || double.IsInfinity(momentary[kj]))
                    momentary[kj] = -144;

                kj++;
            }
            Array.Resize(ref momentary, kj);
            Array.Resize(ref lLUFs, kj);
            Array.Resize(ref shortTerm, kj);
            length = kj;

            for (int i = 0; i < length; i++)
            {
                int count = 0;
                double sum = 0;
                // The short-term window looks forward from block i over up to 30 blocks, fewer
                // near the end. If no block passes -70, 0/0 makes relative NaN, every comparison
                // against it is false, and the value falls back to -144.
                for (int j = i; j < i + 30 && j < length; j++)
                {
                    if (momentary[j] >= -70)
                    {
                        sum += lLUFs[j];
                        count++;
                    }
                }
                double relative = -0.691 + 10.0 * Math.Log10(sum / count) - 10.0;

                count = 0;
                double sum2 = 0;

                for (int j = i; j < i + 30 && j < length; j++)
                {
                    if (momentary[j] >= relative)
                    {
                        sum2 += lLUFs[j];
                        count++;
                    }
                }
                shortTerm[i] = -0.691 + 10.0 * Math.Log10(sum2 / count);

                if (double.IsNaN(shortTerm[i]))
                    shortTerm[i] = -144;
            }

            /* Compute relative threshold (J) */
            int count1 = 0;
            // Same two-stage gating over all blocks; blocks are averaged as power (lLUFs), not in
            // dB.
            double relativeThreshold = 0.0;
            for (int i = 0; i < length; i++)
            {
                if (momentary[i] >= -70)
                {
                    relativeThreshold += lLUFs[i];
                    count1++;
                }
            }

            relativeThreshold = -0.691 + 10.0 * Math.Log10(relativeThreshold / count1) - 10.0;

            /* Compute integrated loudness measurement (I) */
            int count2 = 0;
            double integratedLoudnessPower = 0.0;

            for (int i = 0; i < length; i++)
            {
                if (momentary[i] >= relativeThreshold)
                {
                    integratedLoudnessPower += lLUFs[i];
                    count2++;
                }
            }

            // Input shorter than 0.4 s yields no blocks, so count2 is zero and the result NaN,
            // hence -300.
            double integratedLoudness = -0.691
                + 10.0 * Math.Log10(integratedLoudnessPower / count2);

            // An infinite or NaN result (no block passed the gates) is reported as -300.
            if (double.IsInfinity(integratedLoudness) || double.IsNaN(integratedLoudness))
                return -300;

            return integratedLoudness;

        }
        /// <summary>
        /// Frequencies are divided by half the sample rate, so at 48 kHz a 100 Hz passband edge
        /// becomes about 0.00417; cutoff is the stopband edge, ripple is fixed at 0.1 and atten is
        /// the stopband attenuation.
        /// </summary>
        public static OnlineFilter get_highpassIIR(int sampleFreq, double cutoff, double passband, double atten)
        {
            var passbandFrequency = passband / (sampleFreq / 2.0);
            var stopbandFrequency = cutoff / (sampleFreq / 2.0);
            var passbandRipple = 0.1;
            var result = MathNet.Filtering.Butterworth.IirCoefficients.HighPass(stopbandFrequency,
                                                                            passbandFrequency, passbandRipple,
                                                                            atten);
            // Coefficients are concatenated numerator first, then denominator, the layout
            // OnlineIirFilter takes.
            List<double> tmp = new List<double>();
            foreach (var each in result.numerator)
                tmp.Add(each);
            foreach (var each in result.denominator)
                tmp.Add(each);
            return new OnlineIirFilter(tmp.ToArray());
        }
        /// <summary>
        /// The lower transition runs from start to start+transitionLo, the upper from stop to
        /// stop+transitionHi. At 48 kHz, stop 20000 and transitionHi 8000 give 0.833 + 0.333 =
        /// 1.167, cut to 1.
        /// </summary>
        public static OnlineFilter get_passbandIIR(int sampleFreq, double start, double transitionLo, double stop, double transitionHi, double stopBandAttenuation = 20)
        {
            var startFrequency = start / (sampleFreq / 2.0);
            var stopFrequency = stop / (sampleFreq / 2.0);
            transitionLo /= (sampleFreq / 2.0);
            transitionHi /= (sampleFreq / 2.0);
            var passbandRipple = 0.1;
            // The upper edge is passed as Math.Min(1, ...), so it is never above 1, which is
            // Nyquist after normalisation.
            var result = MathNet.Filtering.Butterworth.IirCoefficients.BandPass(startFrequency, startFrequency + transitionLo,
                                                                            stopFrequency, Math.Min(1, transitionHi + stopFrequency),
                                                                            passbandRipple, stopBandAttenuation);
            List<double> tmp = new List<double>();
            foreach (var each in result.numerator)
                tmp.Add(each);
            foreach (var each in result.denominator)
                tmp.Add(each);
            return new OnlineIirFilter(tmp.ToArray());
        }
        /// <summary>
        /// Same edge layout and clamping as get_passbandIIR, but asks for band-stop coefficients.
        /// </summary>
        public static OnlineFilter get_stopbandIIR(int sampleFreq, double start, double transitionLo, double stop, double transitionHi, double stopBandAttenuation = 20)
        {
            var startFrequency = start / (sampleFreq / 2.0);
            var stopFrequency = stop / (sampleFreq / 2.0);
            transitionLo /= (sampleFreq / 2.0);
            transitionHi /= (sampleFreq / 2.0);
            var passbandRipple = 0.1;
            var result = MathNet.Filtering.Butterworth.IirCoefficients.BandStop(startFrequency, startFrequency + transitionLo,
                                                                            stopFrequency, Math.Min(1, transitionHi + stopFrequency),
                                                                            passbandRipple, stopBandAttenuation);
            List<double> tmp = new List<double>();
            foreach (var each in result.numerator)
                tmp.Add(each);
            foreach (var each in result.denominator)
                tmp.Add(each);
            return new OnlineIirFilter(tmp.ToArray());
        }
    } 
}
