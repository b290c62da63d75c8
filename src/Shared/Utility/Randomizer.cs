/*
 * Shuffles an array in place with Fisher–Yates, swapping each position from the end with a random
 * index at or below it; each call creates a new Random.
 */
using System;

namespace Shared.Utility
{
    public static class Randomizer
    {
        public static void Randomize<T>(T[] items)
        {
            Random random = new Random();

            for (var i = items.Length - 1; i > 0; i--)
            {
                var swapIndex = random.Next(i + 1);

                var temp = items[swapIndex];
                items[swapIndex] = items[i];
                items[i] = temp;
            }
        }
    }
}
