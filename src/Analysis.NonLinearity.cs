/*
 * Learns a lookup curve that maps the values of one signal to the matching samples of another,
 * then pushes the second signal through that curve so its shape follows the first. The public
 * CorrectNL(L, L1, ...) drives it: _AddNL builds the curve into NonLinearity and sets NLDblSize
 * and NLCount, and CorrectNL(L1) then remaps L1 in place and clears that state, so the two steps
 * must run in that order. NLSize, the log2 of the table size, is lowered whenever allocation or
 * processing throws.
 */
using System;
using System.Runtime;

namespace Wave
{
    public partial class Analysis
    {
        public partial class IRSettings
        {
            public ArrayDouble FrequencyData
            {
                get;
                set;
            } = new ArrayDouble();

            public ArrayDouble PhaseData
            {
                get;
                set;
            } = new ArrayDouble();

            /// <summary>
            /// Default 20 gives a table of 2^20 = 1,048,576 bins; both retry loops lower it.
            /// </summary>
            public int NLSize = 20;

            public ArrayDouble NonLinearity
            {
                get;
                set;
            } = new ArrayDouble();
            
            /// <summary>
            /// Retries the whole fit with NLSize one smaller after any exception, discarding the
            /// partial curve; returns L1 itself, modified in place, or null once NLSize has dropped
            /// to 2 without success.
            /// </summary>
            public double[] CorrectNL(double[] L, double[] L1, Analysis an, string testSignal = "1KHz Sin Wave", double testDB = 0.0)
            {
                while (NLSize > 2)
                {
                    try
                    {
                        GCSettings.LargeObjectHeapCompactionMode = GCLargeObjectHeapCompactionMode.CompactOnce;
                        GC.Collect(100, GCCollectionMode.Forced, true);
                        
                        _AddNL(L, L1);
                        
                        CorrectNL(L1);

                        return L1;
                    }
                    catch
                    {
                        NLSize--;
                        NonLinearity = new ArrayDouble();
                        GC.Collect(100, GCCollectionMode.Forced, true);
                        continue;
                    }
                }
                return null;
            }

            void _AddNL(double[] L, double[] L1)
            {
                uint dblSize = (uint)(1 << NLSize);
                double[] NL = null;
                uint[] NLBinCount = null;
                double s = NLSize;
                NonLinearity = new ArrayDouble();
                // Probes for a size that can be allocated: the arrays are allocated, released, the
                // large object heap compacted, and allocated again; on failure s drops by 0.2, so
                // from 20 it tries 19.8, 19.6 and so on, giving sizes that need not be powers of
                // two.
                while (s >= 2)
                {
                    try
                    {
                        dblSize = (uint)Math.Pow(2.0, s);
                        NL = new double[dblSize + 1];
                        NLBinCount = new uint[dblSize + 1];
                        NL = null;
                        NLBinCount = null;
                        GCSettings.LargeObjectHeapCompactionMode
             = GCLargeObjectHeapCompactionMode.CompactOnce;
                        GC.Collect(100, GCCollectionMode.Forced, true);
                        NL = new double[dblSize + 1];
                        NLBinCount = new uint[dblSize + 1];
                    }
                    catch
                    {
                        s -= 0.2;
                        NL = null;
                        NLBinCount = null;
                        GC.Collect(100, GCCollectionMode.Forced, true);
                        continue;
                    }
                    break;
                }
                NLSize = (int)Math.Round(s);

                for (int i = 0; i < L.Length; i++)
                {
                    double l = L[i];
                    double r = L1[i];

                    // Maps r from [-1, 1] onto bin indexes 0..dblSize-1 and adds L's sample there;
                    // with dblSize 2^20, r = 0 gives b = 524287.5, which Math.Round takes to the
                    // even 524288. Values of r outside [-1, 1] land outside the range and are
                    // dropped.
                    double b = (r + 1.0) / 2.0 * (dblSize - 1);
                    int k = (int)Math.Round(b);

                    if (k >= 0 && k < dblSize)
                    {
                        NL[k] += l;
                        NLBinCount[k]++;
                    }
                }

                NLDblSize = dblSize;
                for (int i = 0; i < dblSize; i++)
                {
                    // Bins with two or more hits become the mean of their L samples; bins with
                    // zero or one hit take the identity value, e.g. bin 0 gives -1 and the last
                    // bin gives 1.
                    if (NLBinCount[i] > 1)
                    {
                        NL[i] /= NLBinCount[i];
                    }
                    else
                    {
                        NL[i] = ((double)i / (dblSize - 1) * 2.0 - 1.0);
                    }
                }
                NonLinearity.Arr = NL;
                NLCount = 1;
            }

            /// <summary>
            /// Replaces each sample in place with the learned curve, interpolating linearly between
            /// neighbouring bins. Values below -1 or above 1 are clamped to the end bins. The curve
            /// is discarded afterwards, so a second call without a new _AddNL leaves L unchanged.
            /// </summary>
            public void CorrectNL(double[] L)
            {
                if (NLCount == 0 || NLDblSize == 0)
                {
                    return;
                }
                var t = NonLinearity.Arr;
                for (int i = 0; i < L.Length; i++)
                {
                    // Worked case with NLDblSize 5: L = 0.3 gives b = 2.6, k = 2, so the result is
                    // 0.4*t[2] + 0.6*t[3]. Because k <= 0 takes t[0], inputs between bins 0 and 1
                    // are not interpolated.
                    double b = (L[i] + 1.0) / 2.0 * (NLDblSize - 1);
                    int k = (int)b;

                    if (k >= NLDblSize - 1)
                        L[i] = t[NLDblSize - 1];
                    else if (k <= 0)
                        L[i] = t[0];
                    else
                    {
                        b -= k;
                        L[i] = (1 - b) * t[k] + b * t[k + 1];
                    }
                }
                NonLinearity = new ArrayDouble();
                NLCount = 0;
                GC.Collect(100, GCCollectionMode.Forced, true);
            }
        }

        public enum spectrumType
        {
            average,
            peak,
            sum
        }
    }
}
