/*
 * Shuffles an array in place using the Fisher–Yates method.
 */
using System;

namespace Shared.Utility
{
    public static class Randomizer
    {
        public static void Randomize<T>(T[] items)
        {
            var rng = new Random();

            var n = items.Length;
            while (n > 1)
            {
                n--;
                // Next(n + 1) includes n, so an item may stay where it is. For example, a length
                // of 3 picks from 0..2 and then from 0..1.
                var k = rng.Next(n + 1);
                var value = items[k];
                items[k] = items[n];
                items[n] = value;
            }
        }
    }
}
