/*
 * Gathers audio samples into a windowed buffer and, once a full frame of fftLength samples is
 * collected, runs a real-to-complex FFT on a background task and raises FftCalculated with the
 * spectrum. Add does nothing unless PerformFFT is set and a handler is attached. A full frame is
 * dropped if it arrives within 400 ms of the last update or if fewer than half of its windowed
 * samples are nonzero. One event args object and its Result array are reused for every frame.
 */
using System;
using System.Numerics;
using System.Threading;
using System.Threading.Tasks;
using FFTW.NET;

namespace Wave
{
    class SampleAggregator
    {
        public event EventHandler<FftEventArgs> FftCalculated;
        public bool PerformFFT { get; set; }

        private double[] fftBuffer;
        private Complex[] fftOutBuffer;
        double[] window;
        private FftEventArgs fftArgs;
        private int fftPos;
        private int fftLength;
        private int m;
        private int nonZeroFFT;
        private DateTime lastPreviewUpdate = DateTime.MinValue;
        object lockFFT = new object();

        public SampleAggregator(int fftLength)
        {
            if (!IsPowerOfTwo(fftLength))
            {
                throw new ArgumentException("FFT Length must be a power of two");
            }
            // Base-2 logarithm of the length, e.g. 1024 gives 10.
            this.m = (int)Math.Log(fftLength, 2.0);
            this.fftLength = fftLength;
            this.fftBuffer = new double[fftLength];
            // A real input of N samples yields N/2+1 complex bins, e.g. 1024 samples give 513.
            this.fftOutBuffer = new Complex[fftLength / 2 + 1];
            this.fftArgs = new FftEventArgs(fftOutBuffer);
            var wsettings = new WaveSettings();
            this.window = wsettings.GetFFTWindow(fftLength,"blackmanharris7", false);
        }

        bool IsPowerOfTwo(int x)
        {
            // Clearing the lowest set bit leaves zero only for a single set bit, e.g. 8 & 7 = 0
            // but 12 & 11 = 8.
            return (x & (x - 1)) == 0;
        }

        public void Add(float value)
        {
            if (PerformFFT && FftCalculated != null)
            {
                fftBuffer[fftPos] = value * window[fftPos];
                if(fftBuffer[fftPos] != 0)
                {
                    nonZeroFFT++;
                }
                fftPos++;
                if (fftPos >= fftLength)
                {
                    if (DateTime.Now - lastPreviewUpdate > TimeSpan.FromMilliseconds(400))
                    {
                        lastPreviewUpdate = DateTime.Now;
                        // With 1024 samples, a frame with fewer than 512 nonzero values is
                        // discarded as near-silent.
                        if (nonZeroFFT < fftLength / 2)
                        {
                            this.fftPos = 0;
                            this.nonZeroFFT = 0;
                            return;
                        }

                        // Copies the frame so that samples written by later Add calls cannot
                        // change the FFT input.
                        var fftB = this.fftBuffer.Clone() as double[];
                        Task fftTask = new Task(() =>
                        {
                            // A zero timeout means that if an earlier FFT still holds the lock,
                            // this frame is skipped rather than queued.
                            if (Monitor.TryEnter(lockFFT, 0))
                            {
                                using (var input = new PinnedArray<double>(fftB))
                                using (var output = new PinnedArray<Complex>(fftArgs.Result))
                                {
                                    DFT.FFT(input, output, PlannerFlags.Default, Environment.ProcessorCount);
                                }
                                FftCalculated(this, fftArgs);
                                lastPreviewUpdate = DateTime.Now;
                                Monitor.Exit(lockFFT);

                            }
                        });
                        fftTask.Start();
                    }
                    // Restarts filling for the next frame whether or not an FFT was started.
                    fftPos = 0;
                    nonZeroFFT = 0;
                }
            }
        }
    }

    public class FftEventArgs : EventArgs
    {
        public FftEventArgs(Complex[] result)
        {
            this.Result = result;
        }

        /// <summary>
        /// The same array is overwritten by each FFT, so a handler should copy any values it keeps.
        /// </summary>
        public Complex[] Result { get; private set; }
    }
}
