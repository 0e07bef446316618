// Stand-in for NAudio.WinMM's WaveOutEvent, built where the OS isn't Windows (winmm.dll, the sound
// device, is missing): it reads the provider at the real-time pace and drops the sound.
using System;
using System.Threading;

namespace NAudio.Wave
{
    /// <summary>
    /// Plays a wave provider into nothing, at the speed a sound card would take it.
    /// </summary>
    public class WaveOutEvent : IWavePlayer
    {
        private IWaveProvider provider;
        private Thread thread;
        private volatile bool stopRequested;

        public event EventHandler<StoppedEventArgs> PlaybackStopped;

        public float Volume { get; set; } = 1;

        public PlaybackState PlaybackState { get; private set; } = PlaybackState.Stopped;

        public WaveFormat OutputWaveFormat => this.provider?.WaveFormat;

        public void Init(IWaveProvider waveProvider)
        {
            this.provider = waveProvider;
        }

        public void Play()
        {
            if (this.provider == null)
            {
                throw new InvalidOperationException("Must call Init first");
            }
            if (this.PlaybackState == PlaybackState.Playing)
            {
                return;
            }
            this.PlaybackState = PlaybackState.Playing;
            if (this.thread == null)
            {
                this.stopRequested = false;
                this.thread = new Thread(this.Run) { IsBackground = true };
                this.thread.Start();
            }
        }

        public void Pause()
        {
            if (this.PlaybackState == PlaybackState.Playing)
            {
                this.PlaybackState = PlaybackState.Paused;
            }
        }

        public void Stop()
        {
            this.stopRequested = true;
            this.PlaybackState = PlaybackState.Stopped;
        }

        /// <summary>
        /// Reads 100 ms at a time and waits until that much time has passed.
        /// </summary>
        private void Run()
        {
            Exception error = null;
            try
            {
                var format = this.provider.WaveFormat;
                int block = Math.Max(format.BlockAlign, format.AverageBytesPerSecond / 10 / format.BlockAlign * format.BlockAlign);
                var buffer = new byte[block];
                var clock = System.Diagnostics.Stopwatch.StartNew();
                long played = 0;
                while (!this.stopRequested)
                {
                    if (this.PlaybackState == PlaybackState.Paused)
                    {
                        Thread.Sleep(10);
                        continue;
                    }
                    int read = this.provider.Read(buffer, 0, block);
                    if (read <= 0)
                    {
                        break;
                    }
                    played += read;
                    long due = played * 1000 / format.AverageBytesPerSecond - clock.ElapsedMilliseconds;
                    if (due > 0)
                    {
                        Thread.Sleep((int)due);
                    }
                }
            }
            catch (Exception e)
            {
                error = e;
            }
            this.thread = null;
            this.PlaybackState = PlaybackState.Stopped;
            this.PlaybackStopped?.Invoke(this, new StoppedEventArgs(error));
        }

        public void Dispose()
        {
            this.Stop();
        }
    }
}
