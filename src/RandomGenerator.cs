namespace Wave
{
    using System;
    using System.Security.Cryptography;

    /// <summary>
    /// Random value generator
    /// </summary>
    public static class RandomGenerator
    {
        /// <summary>
        /// One shared cryptographic source serves every call, so shuffles never follow a
        /// predictable seed.
        /// </summary>
        private static readonly RandomNumberGenerator generator = RandomNumberGenerator.Create();

        /// <summary>
        /// Gets the next integer
        /// </summary>
        /// <returns>Random integer</returns>
        public static int GetNext()
        {
            byte[] bytes = new byte[4];
            generator.GetBytes(bytes);
            // All 32 bits are random, so the result covers the whole signed range, including
            // negative values and int.MinValue.
            return BitConverter.ToInt32(bytes, 0);
        }

        /// <summary>
        /// Gets the next unsigned integer
        /// </summary>
        /// <returns>Random unsgined integer</returns>
        public static uint GetNextUnsigned()
        {
            byte[] bytes = new byte[4];
            generator.GetBytes(bytes);
            return BitConverter.ToUInt32(bytes, 0);
        }

        /// <summary>
        /// Gets the next decimal number
        /// </summary>
        /// <returns>Random decimal</returns>
        public static double GetNextDouble()
        {
            byte[] bytes = new byte[8];
            generator.GetBytes(bytes);
            var z = BitConverter.ToUInt64(bytes, 0);
            // Scales the 64 random bits by 2^64 to get a fraction. For example, z = 2^63 gives
            // 0.5.
            return z / (1 + (double)ulong.MaxValue);
        }
    }
}
