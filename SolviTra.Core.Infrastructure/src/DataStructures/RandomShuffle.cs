/*
 * Shuffles any IList<T> in place with Fisher–Yates, using either a caller-supplied Random or a new
 * one created for each call.
 */
using System;
using System.Collections.Generic;

namespace SolviTra.Core.Infrastructure.DataStructures
{
    public static class RandomShuffle
    {
        // In-place Fisher–Yates on any IList<T>
        public static void Shuffle<T>(this Random rng, IList<T> list)
        {
            int n = list.Count;
            while (n > 1)
            {
                n--;
                // k can equal n, so an element may stay where it is. That lets every permutation
                // come out equally likely when Next is uniform.
                int k = rng.Next(n + 1);        // 0..n inclusive
                (list[k], list[n]) = (list[n], list[k]);
            }
        }

        // Overload using a new Random instance
        public static void Shuffle<T>(IList<T> list)
        {
            // A new Random is created on every call.
            Random rng = new Random();
            int n = list.Count;
            while (n > 1)
            {
                n--;
                int k = rng.Next(n + 1);
                var tmp = list[k]; list[k] = list[n]; list[n] = tmp;
            }
        }
    }
}
