/*
 * Integer helpers: the smallest power of two not below x, and prime factorisation by trial
 * division.
 */
using System.Collections.Generic;

namespace Wave
{
    public static class StatsHelper
    {
        /// <summary>
        /// Starts at 2, so any x up to 2 returns 2; x = 1000 returns 1024.
        /// </summary>
        public static int powerof2(int x)
        {
            int n = 2;
            while (n < x)
            {
                n *= 2;
            }
            return n;
        }

        public static List<int> findFactors(int num)
        {
            // exception for 2
            List<int> primes = new List<int>();
            while (num % 2 == 0)
            {
                primes.Add(2);
                num /= 2;
            }
            // check for all other primes
            int ind = 3;
            while (ind * ind <= num)
            {
                // ind is not advanced after a division, so repeated factors are listed each time,
                // e.g. 360 gives 2,2,2,3,3,5; a remainder above 1 is itself prime.
                if (num % ind == 0)
                {
                    primes.Add(ind);
                    num /= ind;
                }
                else
                {
                    ind += 2;
                }
            }
            if (num > 1)
            {
                primes.Add(num);
            }
            return primes;
        }
    }
}
