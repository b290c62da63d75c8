using System;

namespace Shared.Utility
{
    public static class Randomizer
    {
        public static void Randomize<T>(T[] items)
        {
            Random rnd = new Random();

            for (var i = items.Length - 1; i > 0; i--)
            {
                var rand = rnd.Next((i + 1));

                var temp = items[rand];
                items[rand] = items[i];
                items[i] = temp;
            }
        }
    }
}
