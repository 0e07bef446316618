// Stand-in for the FFTW.NET wrapper, which no registry serves: it hands the real-to-complex and
// complex-to-real transforms to Debian's libfftw3 (libfftw3.so.3) through P/Invoke.
using System;
using System.Numerics;
using System.Runtime.InteropServices;

namespace FFTW.NET
{
    public enum DftDirection
    {
        Forwards = -1,
        Backwards = 1
    }

    [Flags]
    public enum PlannerFlags : uint
    {
        /// <summary>
        /// FFTW_ESTIMATE: planning does not touch the arrays, so their contents survive.
        /// </summary>
        Default = 1U << 6
    }

    /// <summary>
    /// Memory at a fixed address that FFTW can read or write.
    /// </summary>
    public interface IPinnedArray<T> : IDisposable where T : struct
    {
        IntPtr Pointer { get; }

        int Length { get; }
    }

    /// <summary>
    /// Pins a managed array for as long as it is not disposed.
    /// </summary>
    public class PinnedArray<T> : IPinnedArray<T> where T : struct
    {
        private GCHandle handle;

        public PinnedArray(T[] array)
        {
            this.handle = GCHandle.Alloc(array, GCHandleType.Pinned);
            this.Length = array.Length;
        }

        public IntPtr Pointer => this.handle.AddrOfPinnedObject();

        public int Length { get; }

        public void Dispose()
        {
            if (this.handle.IsAllocated)
            {
                this.handle.Free();
            }
        }
    }

    /// <summary>
    /// An array whose first element sits on an address that is a multiple of the alignment, either
    /// in memory of its own or laid over a pinned byte buffer from its first aligned address.
    /// </summary>
    public class AlignedArray<T> : IPinnedArray<T> where T : struct
    {
        private GCHandle handle;
        private IntPtr owned;

        public AlignedArray(int alignment, params int[] lengths)
        {
            this.Length = Count(lengths);
            this.owned = Marshal.AllocHGlobal(this.Length * Marshal.SizeOf<T>() + alignment);
            this.Pointer = Align(this.owned, alignment);
        }

        public AlignedArray(byte[] buffer, int alignment, params int[] lengths)
        {
            this.Length = Count(lengths);
            this.handle = GCHandle.Alloc(buffer, GCHandleType.Pinned);
            this.Pointer = Align(this.handle.AddrOfPinnedObject(), alignment);
            if ((long)this.Pointer - (long)this.handle.AddrOfPinnedObject() + (long)this.Length * Marshal.SizeOf<T>() > buffer.Length)
            {
                this.handle.Free();
                throw new ArgumentException("Buffer too small for the aligned array");
            }
        }

        public IntPtr Pointer { get; }

        public int Length { get; }

        private static int Count(int[] lengths)
        {
            int n = 1;
            foreach (int l in lengths)
            {
                n *= l;
            }
            return n;
        }

        private static IntPtr Align(IntPtr p, int alignment)
        {
            long a = Math.Max(1, alignment);
            return new IntPtr(((long)p + a - 1) / a * a);
        }

        public void Dispose()
        {
            if (this.handle.IsAllocated)
            {
                this.handle.Free();
            }
            if (this.owned != IntPtr.Zero)
            {
                Marshal.FreeHGlobal(this.owned);
                this.owned = IntPtr.Zero;
            }
        }
    }

    /// <summary>
    /// A one-dimensional plan between a real array of n values and a complex array of n / 2 + 1.
    /// </summary>
    public class FftwPlanRC : IDisposable
    {
        private IntPtr plan;

        private FftwPlanRC(IntPtr plan)
        {
            this.plan = plan;
        }

        /// <summary>
        /// Forwards transforms real into complex, Backwards complex into real (unnormalised).
        /// The thread count is a hint that this stand-in does not use.
        /// </summary>
        public static FftwPlanRC Create(IPinnedArray<double> real, IPinnedArray<Complex> complex, DftDirection direction, PlannerFlags flags, int nThreads)
        {
            if (complex.Length < real.Length / 2 + 1)
            {
                throw new ArgumentException("Complex array must hold n / 2 + 1 values");
            }
            IntPtr p;
            lock (Native.Planner)
            {
                p = direction == DftDirection.Forwards
                    ? Native.fftw_plan_dft_r2c_1d(real.Length, real.Pointer, complex.Pointer, (uint)flags)
                    : Native.fftw_plan_dft_c2r_1d(real.Length, complex.Pointer, real.Pointer, (uint)flags);
            }
            if (p == IntPtr.Zero)
            {
                throw new InvalidOperationException("FFTW could not make a plan");
            }
            return new FftwPlanRC(p);
        }

        public void Execute()
        {
            Native.fftw_execute(this.plan);
        }

        public void Dispose()
        {
            if (this.plan != IntPtr.Zero)
            {
                lock (Native.Planner)
                {
                    Native.fftw_destroy_plan(this.plan);
                }
                this.plan = IntPtr.Zero;
            }
        }
    }

    public static class DFT
    {
        /// <summary>
        /// Forward transform of input into output (n / 2 + 1 values).
        /// </summary>
        public static void FFT(IPinnedArray<double> input, IPinnedArray<Complex> output, PlannerFlags flags, int nThreads)
        {
            using (var plan = FftwPlanRC.Create(input, output, DftDirection.Forwards, flags, nThreads))
            {
                plan.Execute();
            }
        }
    }

    internal static class Native
    {
        /// <summary>
        /// FFTW's planner is not thread safe, so making and destroying plans is serialised.
        /// </summary>
        internal static readonly object Planner = new object();

        private const string Lib = "libfftw3.so.3";

        [DllImport(Lib)]
        internal static extern IntPtr fftw_plan_dft_r2c_1d(int n, IntPtr input, IntPtr output, uint flags);

        [DllImport(Lib)]
        internal static extern IntPtr fftw_plan_dft_c2r_1d(int n, IntPtr input, IntPtr output, uint flags);

        [DllImport(Lib)]
        internal static extern void fftw_execute(IntPtr plan);

        [DllImport(Lib)]
        internal static extern void fftw_destroy_plan(IntPtr plan);
    }
}
