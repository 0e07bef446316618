/*
 * Spectral analysis of audio sample arrays. It builds per-bin weighting tables (an A-weight table,
 * and ISO 226 curves blended by level into a weighting function), FFTW real-to-complex
 * spectrograms of one signal or of two compared signals, and a perceptual error that compares two
 * magnitude spectra grouped into ERB-spaced bands. The weighting function from CreateISOFunc is
 * passed as the threshold to PKError or PKErrorERB, which hand each frame's spectra to
 * ComputePKMetric; that method groups bins with ERBs and weights them with the function. Window
 * shapes and scale factors come from the shared settings object, and the single-signal spectrogram
 * caches its average and maximum in LastResult across calls.
 */
using FFTW.NET;
using MathNet.Numerics;
using MathNet.Numerics.Integration;
using MathNet.Numerics.Interpolation;
using MathNet.Numerics.LinearAlgebra;
using MathNet.Numerics.Statistics;
using NAudio.Wave;
using OxyPlot;
using OxyPlot.Series;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Numerics;
using WaveletStudio;
using WaveletStudio.Functions;
using WaveletStudio.Wavelet;

namespace Wave
{
    public partial class Analysis
    {
        /// <summary>
        /// Returns sz + 1 gains for the bins of an FFT whose top bin is freq / 2 Hz, scaled so that
        /// weightA(1000) maps to 1 and zero above 20 kHz.
        /// </summary>
        public double[] CreateAWeight(int freq, int sz)
        {
            double[] v = new double[sz + 1];

            double f = 0;
            // Example: freq = 48000 and sz = 1024 give 23.4375 Hz per bin, so from bin 854 on
            // (about 20016 Hz) the gain is 0.
            double df = freq / 2.0 / sz;
            // Dividing by the 1 kHz value makes a bin at exactly 1000 Hz get gain 1.
            double div = weightA(1000);

            for (int i = 0; i < sz+1; i++)
            {
                if (f > 20000)
                    v[i] = 0;
                else 
                    v[i] = weightA(f) / div;
                f += df;
            }
            return v;
        }

        /// <summary>
        /// Turns a level curve sampled at the iso226Freq frequencies into sz + 1 linear gains in
        /// 0..1, one per bin spaced freq / 2 / sz Hz apart.
        /// </summary>
        public double[] CreateISO226Weight(int freq, int sz, double[] isoCurve)
        {
            double max = isoCurve.Max();
            // The clone keeps the caller's curve unchanged while it is shifted so that its highest
            // point becomes 0 dB and all other points are negative.
            double[] cIsoCurve = (double[])isoCurve.Clone();
            for(int i = 0; i < cIsoCurve.Length; i++)
                cIsoCurve[i] -= max;
            // A natural cubic spline through the shifted points gives a dB value at any frequency,
            // including bins between and beyond the known points.
            var interpol = CubicSpline.InterpolateNatural(iso226Freq, cIsoCurve);

            double[] v = new double[sz + 1];
            double f = 0;
            // As in CreateAWeight, bin i maps to i * freq / 2 / sz Hz.
            double df = (double)freq / 2 / sz;
            for (int i = 0; i < sz+1; i++)
            {
                // The dB value becomes a linear gain, e.g. -20 dB gives 0.1 and 0 dB gives 1.
                v[i] = Math.Pow(10, interpol.Interpolate(f) / 20);
                if (v[i] < 0) v[i] = 0;
                // A cubic spline can rise above its highest knot between knots or past the last
                // one, so gains are capped at 1.
                if (v[i] > 1) v[i] = 1;
                f += df;
            }
            // The DC bin is forced to gain 1 whatever the spline gives at 0 Hz.
            v[0] = 1;
            return v;
        }

        /// <summary>
        /// Builds gain tables from iso226DB_0 and iso226DB_100 once, then returns a function of bin
        /// index and level that mixes them; b must be at most sz, since each table has sz + 1
        /// entries.
        /// </summary>
        public Func<int, double, double> CreateISOFunc(int freq, int sz)
        {
            double[] v0 = CreateISO226Weight(freq, sz, iso226DB_0);
            double[] v100 = CreateISO226Weight(freq, sz, iso226DB_100);

            return (int b, double amp) => {
                if (b == 0) return 0;
                // The weight is a linear mix by |amp|: 100 gives only v0, 0 gives only v100, and
                // 25 gives 0.25 * v0 + 0.75 * v100; it is a true blend only for |amp| in 0..100.
                return (v0[b] * Math.Abs(amp) + v100[b] * (100 - Math.Abs(amp))) / 100;
            };
        }

        /// <summary>
        /// Reports the longer input length through data_length, then resizes both arrays in place
        /// to the same padded length.
        /// </summary>
        public void PadArrays(ref double[] L1, ref double[] L2, ref int data_length)
        {
            data_length = Math.Max(L1.Length, L2.Length);
            // L1.Length + L2.Length - 1 is the length of a full linear convolution or correlation
            // of the two inputs.
            int len = L1.Length + L2.Length - 1;
            long sz = StatsHelper.powerof2(len);

            // Array.Resize fills the added tail with zeros, and both arrays end up with the same
            // length.
            Array.Resize(ref L1, (int)sz);
            Array.Resize(ref L2, (int)sz);
        }

        /// <summary>
        /// Returns a steps × (fft_size / 2) grid of Kaiser-windowed FFT frames of L. Cells hold
        /// magnitude in dB or linear, or phase, and can be mapped to a 0..4096 colour scale.
        /// </summary>
        public unsafe double[,] Spectrogram(double[] L, int pts, int fft_size, int steps, bool bLog = true, bool bPhase = false, bool bColor = true, double minZ = -200, double maxZ = 0, bool bFreqLog = false)
        {
            fft_size = StatsHelper.powerof2(fft_size);
            int pad = 8;
            // The padded transform is 8 times longer, so it yields 8 spectrum points for each bin
            // of the plain transform; it is used for the low columns of the log-frequency view.
            int osize = fft_size * pad;

            int data_length = Math.Min(pts, L.Length);
            string wtype = "Kaiser10";

            var window = settings.GetFFTWindow(fft_size, wtype, true);
            var factor = settings.FFTWindowFactor(wtype, fft_size);
            double maxv = 0;

            int cur = 0;
            int max_steps = steps;
            // The hop is pts / steps rounded, so the steps frames are spread over the first pts
            // samples and overlap whenever the hop is below fft_size.
            int hop = (int)Math.Round((double)pts / max_steps);
            double[,] res = new double[max_steps, fft_size / 2];

            var wlap = settings.FFTWindowCOLA(wtype, 0, 1000 * 1000);
            
            // In linear mode, entry i is simply bin i, so column i shows FFT bin i.
            double[] frqLogCurv = new double[fft_size / 2 + 1];
            if(bFreqLog)
            {
                // For log frequency, column i reads bin count^((i-1)/count), which rises
                // geometrically from 1 to count. For example, with count = 512 the last column
                // lands on bin 512.
                double count = fft_size / 2;
                double bin_ratio = Math.Exp(Math.Log(count) / count);
                double val = 1;
                frqLogCurv[1] = 1;
                for(int i = 2; i < frqLogCurv.Length; i++)
                {
                    frqLogCurv[i] = val = val * bin_ratio;
                }
            }
            else
            {
                for (int i = 0; i < frqLogCurv.Length; i++)
                    frqLogCurv[i] = i;
            }

            // Log columns at or below fft_size / 5 read the 8x padded spectrum, because there the
            // log positions fall between whole bins; higher columns read the plain spectrum.
            int disLogPoint = fft_size / 5;

            // Both real input arrays are laid over this one byte buffer, so samples written
            // through _tempIn also fill the start of oTempIn. The zeroing up to oTempIn.Length
            // then leaves the rest of the long buffer as zero padding for oPlan.
            var all = new byte[osize * sizeof(Complex) + 32];

            using (var tempIn = new AlignedArray<double>(all, 32, fft_size))
            using (var oTempIn = new AlignedArray<double>(all, 32, osize))
            using (var tempOut = new AlignedArray<Complex>(32, (fft_size / 2 + 1)))
            using (var oTempOut = new AlignedArray<Complex>(32, (osize / 2 + 1)))
            using (var plan = FftwPlanRC.Create(tempIn, tempOut, DftDirection.Forwards, PlannerFlags.Default, Environment.ProcessorCount))
            using (var oPlan = FftwPlanRC.Create(oTempIn, oTempOut, DftDirection.Forwards, PlannerFlags.Default, Environment.ProcessorCount))
            {
                double* _tempIn = (double*)tempIn.Pointer;
                Complex* _tempOut = (Complex*)tempOut.Pointer;
                Complex* _oTempOut = (Complex*)oTempOut.Pointer;

                // Each pass fills one row cur; the loop stops at steps rows or when pos passes the
                // data, and a short last frame is zero padded.
                for (int pos = 0; (pos < data_length) && (cur < max_steps); cur++)
                {
                    int sz = Math.Min(fft_size, data_length - pos);
                    for (int i = 0; i < sz; i++)
                        _tempIn[i] = L[i + pos] * window[i];
                    for (int i = sz; i < oTempIn.Length; i++)
                        _tempIn[i] = 0;

                    plan.Execute();

                    CheckAbort();
                    if (bFreqLog)
                    {
                        // Only the log-frequency view needs the padded transform, so only it
                        // executes oPlan.
                        oPlan.Execute();
                        for (int i = 0; (i < fft_size / 2) && (cur < max_steps); i++)
                        {
                            // Example with fft_size = 1024: column 205 maps to about bin 12.0 and
                            // reads _tempOut[12] directly.
                            if (i > disLogPoint)
                            {
                                int pi = (int)frqLogCurv[i];
                                    if (bPhase)
                                        res[cur, i] = _tempOut[pi].Phase / Math.PI / 2 * 180 + 180;
                                    else res[cur, i] += _tempOut[pi].Magnitude / fft_size;
                            }
                            else
                            {
                                // Example with fft_size = 1024: column 100 maps to about bin 3.34,
                                // so it reads padded index 26, i.e. bin 3.25, instead of being
                                // rounded down to bin 3.
                                if (bPhase)
                                    res[cur, i] = _oTempOut[(int)(frqLogCurv[i] * pad)].Phase / Math.PI / 2 * 180 + 180;
                                else res[cur, i] += _oTempOut[(int)(frqLogCurv[i] * pad)].Magnitude / fft_size;
                            }
                        }
                    }
                    else
                    {
                        for (int i = 0; (i < fft_size / 2) && (cur < max_steps); i++)
                        {
                            // Phase in radians is mapped as phase * 90 / π + 180, so -π gives 90
                            // and π gives 270.
                            if (bPhase)
                                res[cur, i] = _tempOut[i].Phase / Math.PI / 2 * 180 + 180;
                            else res[cur, i] += _tempOut[i].Magnitude / fft_size;
                        }
                    }
                    // Rows are filled only while pos < data_length, so with too little data the
                    // later rows stay 0.
                    pos += hop;
                }
            }

            double maxVal = 0, avgVal = 0;
            // A nonzero cached average from an earlier call is reused; otherwise the mean of the
            // raw magnitudes is taken.
            if (LastResult.spectrogram_av != 0)
            {
                avgVal = LastResult.spectrogram_av;
            } else
            {
                foreach(var x in res)
                    avgVal += x;
                avgVal /= res.Length;
            }

            {
                // The loops run up to GetUpperBound, which is the last index.
                double v = Math.Pow(10, -7.5);
                for (int i = 0; i <= res.GetUpperBound(0); i++)
                    for (int j = 0; j <= res.GetUpperBound(1); j++)
                    {
                        // factor and wlap are the window factors from settings; they are applied
                        // here, after the frames, to every cell.
                        double val = factor * wlap * res[i, j];
                        if (bPhase)
                            val /= maxv;
                        else if (bLog)
                        {
                            // Nonpositive magnitudes are floored at 1e-20, i.e. -400 dB, so the
                            // logarithm stays finite.
                            if (val <= 0) val = 1e-20;
                            res[i, j] = 20 * Math.Log10(val);
                        } else
                            res[i, j] = val;
                        // maxVal tracks the largest absolute value after the dB or linear scaling.
                        if (Math.Abs(res[i, j]) > maxVal)
                            maxVal = Math.Abs(res[i, j]);
                    }
            }

            // A nonzero cached maximum takes precedence over the one just found.
            if (LastResult.spectrogram_mxv != 0) maxVal = LastResult.spectrogram_mxv;

            if (bColor)
            {
                for (int i = 0; i <= res.GetUpperBound(0); i++)
                    for (int j = 0; j <= res.GetUpperBound(1); j++)
                    {
                        // Example with minZ = -200 and maxZ = 0: -50 dB maps to 150 / 200 * 4096 =
                        // 3072. Values below minZ clip to 0, and values above maxZ go past 4096.
                        double val = (res[i, j] - minZ) / (maxZ - minZ);
                        res[i, j] = Math.Max(0, val * 4096);
                    }
            }
            // Once these are nonzero, later calls read them back instead of recomputing them.
            LastResult.spectrogram_av = avgVal;
            LastResult.spectrogram_mxv = maxVal;
			return res;
        }

        public void SmoothFilter(ref double[] L, int freq, int size)
        {
            var butter = new LowPass();
        }

        /// <summary>
        /// Compares two signals frame by frame with a Bohman window and the same grid shape. For
        /// each cell it gives the dB ratio of L2 to L1, their magnitude difference, or the phase of
        /// their spectral difference. Nothing is cached in LastResult.
        /// </summary>
        public unsafe double[,] Spectrogram(double[] L1, double[] L2, int pts, int fft_size, int steps, bool bLog = true, bool bPhase = false, bool bColor = true, double minZ = -200, double maxZ = 0, bool bFreqLog = false)
        {
            fft_size = StatsHelper.powerof2(fft_size);

            int data_length = Math.Min(pts, L1.Length);
            data_length = Math.Min(data_length, L2.Length);
            string wtype = "Bohman";

            var window = settings.GetFFTWindow(fft_size, wtype, true);
            var factor = settings.FFTWindowFactor(wtype, fft_size);

            int cur = 0;
            int max_steps = steps;
            // Integer division; if steps exceeds pts the hop is 0, and the loop still ends after
            // steps frames, all taken at position 0.
            int hop = pts / max_steps;
            double[,] res = new double[max_steps, fft_size / 2];
            var wlap = settings.FFTWindowCOLA(wtype, 0, 1000 * 1000);

            double[] frqLogCurv = new double[fft_size / 2 + 1];
            if (bFreqLog)
            {
                double count = fft_size / 2;
                double bin_ratio = Math.Exp(Math.Log(count) / count);
                double val = 1;
                frqLogCurv[1] = 1;
                for (int i = 2; i < frqLogCurv.Length; i++)
                {
                    frqLogCurv[i] = val = val * bin_ratio;
                }
            }
            else
            {
                for (int i = 0; i < frqLogCurv.Length; i++)
                    frqLogCurv[i] = i;
            }

            int disLogPoint = fft_size / 5;

            // The two transforms here have separate, unpadded buffers, so log-frequency columns
            // read whole bins of the plain spectrum.
            using (var tempIn = new AlignedArray<double>(32, fft_size))
            using (var tempOut = new AlignedArray<Complex>(32, (fft_size / 2 + 1)))
            using (var oTempIn = new AlignedArray<double>(32, fft_size))
            using (var oTempOut = new AlignedArray<Complex>(32, (fft_size / 2 + 1)))
            using (var plan = FftwPlanRC.Create(tempIn, tempOut, DftDirection.Forwards, PlannerFlags.Default, Environment.ProcessorCount))
            using (var oPlan = FftwPlanRC.Create(oTempIn, oTempOut, DftDirection.Forwards, PlannerFlags.Default, Environment.ProcessorCount))
            {
                double* _tempIn = (double*)tempIn.Pointer;
                Complex* _tempOut = (Complex*)tempOut.Pointer;
                double* _o_tempIn = (double*)oTempIn.Pointer;
                Complex* _o_tempOut = (Complex*)oTempOut.Pointer;

                for (int pos = 0; (pos < data_length) && (cur < max_steps); cur++)
                {
                    int sz = Math.Min(fft_size, data_length - pos);
                    for (int i = 0; i < sz; i++)
                        _tempIn[i] = L1[i + pos] * window[i];
                    for (int i = sz; i < tempIn.Length; i++)
                        _tempIn[i] = 0;

                    plan.Execute();

                    // Both signals use the same frame span and window, so each bin compares like
                    // with like.
                    sz = Math.Min(fft_size, data_length - pos);
                    for (int i = 0; i < sz; i++)
                        _o_tempIn[i] = L2[i + pos] * window[i];
                    for (int i = sz; i < tempIn.Length; i++)
                        _o_tempIn[i] = 0;

                    oPlan.Execute();
                    
                    for (int i = 0; i < fft_size / 2; i++)
                    {
                        // pi is the bin read for column i: i itself, or the rounded-down log
                        // position.
                        int pi = (int) frqLogCurv[i];
                        // This is the phase of the complex difference L2 − L1, mapped to the range
                        // 90..270 as in the single-signal spectrogram.
                        if (bPhase)
                            res[cur, i] = (_o_tempOut[pi] - _tempOut[pi]).Phase / Math.PI / 2 * 180 + 180;
                        else if (bLog)
                        {
                            var val1 = _o_tempOut[pi].Magnitude / fft_size * factor * wlap;
                            var val1o = _tempOut[pi].Magnitude / fft_size * factor * wlap;
                            // The result is the level of L2 relative to L1 in dB; e.g. an L2
                            // magnitude twice L1's gives about +6.02.
                            res[cur, i] += 20 * (Math.Log10(val1 <= 0 ? 1e-20 : val1) - Math.Log10(val1o <= 0 ? 1e-20 : val1o));
                        }
                        else res[cur, i] += (_o_tempOut[pi].Magnitude - _tempOut[pi].Magnitude) / fft_size * factor * wlap;
                    }
                    pos += hop;
                }
            }

            if (bColor)
            {
                for (int i = 0; i <= res.GetUpperBound(0); i++)
                    for (int j = 0; j <= res.GetUpperBound(1); j++)
                    {
                        double val = res[i, j];
                        val = (val - minZ) / (maxZ - minZ);
                        res[i, j] = Math.Max(0, val * 4096);
                    }
            }

            return res;
        }

        /// <summary>
        /// Windows one frame of size samples at start from both signals and scores them with
        /// ComputePKMetric. The ERB edges and per-band levels of each signal come back through
        /// erbs, res1 and res2.
        /// </summary>
        public unsafe double PKErrorERB(double[] L1, double[] L2, int pts, int freq, int size, int start, Func<int, double, double> threshold, ref int[] erbs, ref double[] res1, ref double[] res2, bool bLog = true, double winSize = 0.4)
        {
            int data_length = Math.Min(start + size, L1.Length);
            data_length = Math.Min(data_length, L2.Length);

            string wtype = "BlackmanHarris7";
            var window = settings.GetFFTWindow(size, wtype, true);
            var factor = settings.FFTWindowFactor(wtype, size);
            
            double[] agg = new double[size / 2];
            double[] agg2 = new double[size / 2];

            // The outputs are cleared first and then replaced by ComputePKMetric.
            res1 = null; res2 = null; erbs = null;

            using (var tempIn = new AlignedArray<double>(32, size))
            using (var tempOut = new AlignedArray<Complex>(32, (size / 2 + 1)))
            using (var otempIn = new AlignedArray<double>(32, size))
            using (var otempOut = new AlignedArray<Complex>(32, (size / 2 + 1)))
            using (var plan = FftwPlanRC.Create(tempIn, tempOut, DftDirection.Forwards, PlannerFlags.Default, Environment.ProcessorCount))
            using (var oplan = FftwPlanRC.Create(otempIn, otempOut, DftDirection.Forwards, PlannerFlags.Default, Environment.ProcessorCount))
            {
                double* _tempIn = (double*)tempIn.Pointer;
                Complex* _tempOut = (Complex*)tempOut.Pointer;
                double* _o_tempIn = (double*)otempIn.Pointer;
                Complex* _o_tempOut = (Complex*)otempOut.Pointer;

                // The frame runs from start for size samples, cut at the end of the shorter
                // signal, with the remainder zero filled.
                int sz = Math.Min(size, data_length - start);
                for (int i = 0; i < sz; i++)
                    _tempIn[i] = L1[i + start] * window[i];
                for (int i = sz; i < tempIn.Length; i++)
                    _tempIn[i] = 0;

                plan.Execute();

                sz = Math.Min(size, data_length - start);
                for (int i = 0; i < sz; i++)
                    _o_tempIn[i] = L2[i + start] * window[i];
                for (int i = sz; i < tempIn.Length; i++)
                    _o_tempIn[i] = 0;

                oplan.Execute();

                // These are the single-sided magnitude spectra of the two frames, normalised by
                // size and the window factor, without DC-only special cases.
                for(int i = 0; i < size / 2; i++)
                {
                    agg[i] = _tempOut[i].Magnitude / size * factor;
                    agg2[i] = _o_tempOut[i].Magnitude / size * factor;
                }
            }

            double sig = 0;
            // Step 0 is passed because only one frame is scored.
            return ComputePKMetric(L1, L2, start, 0, agg, agg2, threshold, ref sig, freq, ref res1, ref res2, ref erbs);
        }

        /// <summary>
        /// Scores L2 against L1 over overlapping frames and returns one value per sample of L1,
        /// found by Akima interpolation between frame scores.
        /// </summary>
        public unsafe double[] PKError(double[] L1, double[] L2, int pts, int freq, int size, Func<int, double, double> threshold, bool bLog = true, double winSize = 0.4)
        {
            int data_length = Math.Min(pts, L1.Length);
            data_length = Math.Min(data_length, L2.Length);
            // count is the number of whole frames in the data, at least 1. Twice as many slots are
            // kept because frames advance by half a hop.
            int count = data_length / size;
            if (count < 1) count = 1;

            string wtype = "BlackmanHarris7";
            var window = settings.GetFFTWindow(size, wtype, true);
            var factor = settings.FFTWindowFactor(wtype, size);
            int cur = 0;
            int max_steps = count;
            // With pts equal to the data length, hop is about one frame length, so frames overlap
            // by roughly half.
            int hop = pts / max_steps;
            double[] res = new double[count * 2];
            double[] sigs = new double[count * 2];
            double[] agg = new double[size / 2];
            double[] agg2 = new double[size / 2];

            using (var tempIn = new AlignedArray<double>(32, size))
            using (var tempOut = new AlignedArray<Complex>(32, (size / 2 + 1)))
            using (var otempIn = new AlignedArray<double>(32, size))
            using (var otempOut = new AlignedArray<Complex>(32, (size / 2 + 1)))
            using (var plan = FftwPlanRC.Create(tempIn, tempOut, DftDirection.Forwards, PlannerFlags.Default, Environment.ProcessorCount))
            using (var oplan = FftwPlanRC.Create(otempIn, otempOut, DftDirection.Forwards, PlannerFlags.Default, Environment.ProcessorCount))
            {
                double* _tempIn = (double*)tempIn.Pointer;
                Complex* _tempOut = (Complex*)tempOut.Pointer;
                double* _o_tempIn = (double*)otempIn.Pointer;
                Complex* _o_tempOut = (Complex*)otempOut.Pointer;
                // Each pass scores one frame; the loop stops at 2 * count frames, at the end of
                // the data, or on the break below.
                for (int pos = 0; (pos < data_length) && (cur < max_steps * 2); cur++)
                {
                    CheckAbort();
                    int sz = Math.Min(size, data_length - pos);
                    for (int i = 0; i < sz; i++)
                        _tempIn[i] = L1[i + pos] * window[i];
                    for (int i = sz; i < tempIn.Length; i++)
                        _tempIn[i] = 0;

                    plan.Execute();

                    sz = Math.Min(size, data_length - pos);
                    for (int i = 0; i < sz; i++)
                        _o_tempIn[i] = L2[i + pos] * window[i];
                    // The loop stops once less than half a frame of data remains. This frame is
                    // not scored, and cur is not advanced.
                    if (sz < size / 2) break;
                    for (int i = sz; i < tempIn.Length; i++)
                        _o_tempIn[i] = 0;

                    oplan.Execute();

                    for (int i = 0; i < size / 2; i++)
                    {
                        agg[i] = _tempOut[i].Magnitude / size * factor;
                        agg2[i] = _o_tempOut[i].Magnitude / size * factor;
                    }

                    double _sig = 0;
                    double[] testFreqRes = null;
                    double[] testFreqRes2 = null;
                    int[] erbs = null;
                    // Each frame's score is stored together with its reference level _sig, which
                    // can be used for normalisation afterwards.
                    res[cur] = ComputePKMetric(L1, L2, pos, hop, agg, agg2, threshold, ref _sig, freq, ref testFreqRes, ref testFreqRes2, ref erbs);
                    sigs[cur] = _sig;
                    // Frames start hop / 2 samples apart.
                    pos += hop / 2;
                }
            }

            // Trims both arrays to the frames that were actually scored.
            Array.Resize(ref res, cur);
            Array.Resize(ref sigs, cur);
            double[] axX = new double[res.Length];
            var avgs2 = sigs.Mean();
            for (int i = 0; i < axX.Length; i++)
            {
                axX[i] = i;
                // Unless pkDBFS is set, each score is rescaled by the mean level over its own
                // level. For example, levels 1 and 3 (mean 2) double frame 0 and scale frame 1 by
                // 2/3.
                if (!settings.pkDBFS) res[i] = res[i] / sigs[i] * avgs2;
            }

            double[] v = new double[L1.Length];
            // With fewer than 5 frames, an all-zero curve is returned instead of an interpolation.
            if (res.Length < 5) return v;
            var spl2 = CubicSpline.InterpolateAkimaSorted(axX, res);

            for (int i = 0; i < L1.Length; i++)
            {
                // Frames are hop / 2 apart, so sample i sits at frame 2i / hop, shifted back by
                // one. For example, hop = 4800 puts sample 9600 at frame position 3.
                double o = spl2.Interpolate((double)i / hop * 2 - 1);
                // The Akima spline can swing below 0 between frames, so negative values are set to
                // 0.
                if (o < 0) o = 0;
                if (o > res.Length - 1) o = res.Length - 1;
                v[i] = o;
            }
            return v;
        }

        /// <summary>
        /// Returns band edges as FFT bin indices: a leading 0, then edges each half an ERB-style
        /// width wide (divided further by factor), ending at freq / 2.
        /// </summary>
        public int[] ERBs(int freq, int fft_size, int factor = 1)
        {
            List<int> freqRes = new List<int>();
            // ERB
            freqRes.Add(0);
            for (int b = 0; b < freq / 2;)
            {
                // The width grows with frequency: 12.35 Hz at 0 Hz and about 1092 Hz at 20 kHz,
                // for factor 1.
                double erb = (0.108 * b + 24.7) / 2 / factor;
                int val2 = (int)(b + erb);
                if (val2 > freq/2) val2 = freq/2;

                // Example with freq = 48000 and fft_size = 2048: 12 Hz maps to bin 0 and 24 Hz to
                // bin 1, so the lowest bands can be empty or repeat an edge.
                freqRes.Add((int)((double)val2 * fft_size / freq));

                // The next band starts at the truncated edge frequency, so the bands tile 0..freq
                // / 2 without gaps.
                b = val2;
            }

            return freqRes.ToArray();
        }

        /// <summary>
        /// Sums a compressed, weighted energy over ERB bands of a single-sided magnitude spectrum
        /// sp. The weights are chosen by the spectrum's overall level.
        /// </summary>
        public double ComputeLoudness(double[] sp, int freq, Func<int, double, double> iso)
        {
            // Passing 2 * sp.Length as the FFT size makes the last edge land on bin sp.Length.
            int[] freqRes = ERBs(freq, sp.Length * 2);
            
            double sig = 0;
            for (int i = 0; i < sp.Length; i++)
            {
                sig += sp[i] * sp[i];
            }
            // dbFS is the overall level of sp; an all-zero spectrum gives negative infinity.
            sig = Math.Sqrt(sig) * 2;

            double dbFS = 20 * Math.Log10(sig);

            double sum = 0;

            for (int i = 1; i < freqRes.Count(); i++)
            {
                int startF = freqRes[i - 1];
                int endF = freqRes[i];

                double mul = 0;
                for (int j = startF; (j < endF) && (j < sp.Length); j++)
                {
                    double weight = iso == null ? 1 : iso(j, dbFS);
                    mul += (sp[j]) * (sp[j]) * weight * weight  * 2;
                }

                // Each band's energy is raised to 4/7 before summing; e.g. energy 1 adds 1 and
                // energy 0.01 adds about 0.072.
                sum += Math.Pow(mul, 4.0 / 7);
            }

            return sum;
        }
        
        /// <summary>
        /// Compares two single-sided magnitude spectra by their weighted band levels over ERB
        /// bands. It returns the scaled Euclidean distance between the band vectors, and passes
        /// back the reference level through sig and the band data through res1, res2 and erbs.
        /// </summary>
        double ComputePKMetric(double[] L1, double[] L2, int start, int step, double[] oneStep1, double[] oneStep2, Func<int, double, double> iso, ref double sig, int freq, ref double[] res1, ref double[] res2, ref int[] erbs)
        {
            double sum = 0;

            int max = oneStep1.Length;
            sig = 0;
            double[] diffFrqLvl = new double[oneStep1.Length];
            for (int i = 0; i < max; i++)
            {
                sig += oneStep1[i] * oneStep1[i];
                double diff = (oneStep1[i] - oneStep2[i]) * (oneStep1[i] - oneStep2[i]);
                sum += diff;
                diffFrqLvl[i] = Math.Abs(oneStep1[i] - oneStep2[i]);
            }
            // sig is the reference's level; dbFS is the level of the difference.
            sig = Math.Sqrt(sig) * 2;
            
            // The difference level is folded to a distance from 0 dB, capped at 100, and inverted.
            // For example, -30 dB gives 70, and identical spectra (log of 0) give 0.
            double dbFS = 20 * Math.Log10(Math.Sqrt(sum) * 2);
            dbFS = Math.Abs(dbFS);
            if (dbFS > 100) dbFS = 100;
            dbFS = 100 - dbFS;

            // The edges end at oneStep1.Length, so the inner band loop stays inside the arrays.
            erbs = ERBs(freq, oneStep1.Length * 2);

            res1 = new double[erbs.Length];
            res2 = new double[erbs.Length];

            // Band 0 is left at 0 in res1 and res2; band i covers bins erbs[i - 1] up to erbs[i].
            for (int i = 1; i < erbs.Count(); i++)
            {
                int startF = erbs[i - 1];
                int endF = erbs[i];

                double val = 0, val2 = 0;
                for (int j = startF; j < endF; j++)
                {
                    double weight = iso == null ? 1 : iso(j, dbFS);
                    val += oneStep1[j] * oneStep1[j] * weight * weight;
                    val2 += oneStep2[j] * oneStep2[j] * weight * weight;
                }

                // Each band level is the square root of its weighted energy, times 2.
                res1[i] = Math.Sqrt(val) * 2;
                res2[i] = Math.Sqrt(val2) * 2;
            }
            

            sum = 0;
            for (int i = 0; i < res1.Length; i++)
            {
                double diff = (res1[i] - res2[i]) * (res1[i] - res2[i]);
                sum += diff;
            }
            
            // The result is the scaled distance between the two band-level vectors, so bands that
            // differ in level dominate it.
            return Math.Sqrt(sum) * 2;
        }

        /// <summary>
        /// Returns the peak absolute sample of L oversampled 4 times by oversample, multiplied by
        /// 4.
        /// </summary>
        public double TPeak(double[] L, int pts, int freq, int fft_size)
        {
            double[] sig = oversample(L, freq, 4, this);
            return sig.Max(x => Math.Abs(x)) * 4;
        }

        /// <summary>
        /// Splits L into chunks and runs a db4 wavelet decomposition per chunk. Each chunk adds to
        /// its own row of a fixed 16384-row grid, which is then mapped into 0..1.
        /// </summary>
        double[,] Scaleogram(double[] L, int pts, int fft_size, int steps, bool bLog)
        {
            // The steps argument is ignored; the grid always has 16384 rows.
            steps = 16384;
            int steps_sq = (int)Math.Sqrt(steps);
            // L is cut into 128 chunks (the square root of 16384) of hop samples each.
            int hop = L.Length / steps_sq;
            double[,] res = new double[steps, fft_size / 2];
            int pos = 0;
            int cur = 0;
            while (pos <= L.Length - hop)
            {
                Signal estimatedSignal = new Signal(L.Skip(pos).Take(hop).ToArray());

                // The decomposition asks for fft_size / 2 levels, with symmetric half-point
                // extension at the chunk edges.
                List<DecompositionLevel> decompositionLevels = DWT.ExecuteDWT(estimatedSignal, CommonMotherWavelets.GetWaveletFromName("db4"), fft_size / 2, SignalExtension.ExtensionMode.SymmetricHalfPoint, ConvolutionModeEnum.ManagedFFT);
                for (int fr = fft_size / 2 - 1; fr >= 0; fr--)
                {
                    DecompositionLevel level = decompositionLevels[fr];

                    // rt is the ratio of this level's detail count to the chunk length, used as
                    // the step when walking the details.
                    double rt = (double)level.Details.Length / hop;

                    double cnt = 0;
                    for (int i = 0; i < level.Details.Length; i++)
                    {
                        int y = (int)Math.Round(cnt);
                        res[cur, i] += level.Details[y];
                        cnt += rt;
                    }
                }
                pos += hop;
                cur++;
            }
            for (int i = 0; i < res.GetUpperBound(0); i++)
                for (int j = 0; j < res.GetUpperBound(1); j++)
                {
                    // Values map linearly so that 0 becomes 1000 / 4096 ≈ 0.244 and 5 becomes
                    // exactly 1. Anything below about -1.65 clips to 0, and anything above 5 clips
                    // to 1.
                    res[i, j] = Math.Max(0, Math.Min((res[i, j] / 5 * 3096 + 1000) / 4096,1));
                }
            
            return res;
        }
    }
}
