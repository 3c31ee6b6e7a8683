/*
 * Static helpers with no shared state: finding the span where a profile rises above a threshold
 * and then falls back below it, the median of integers, and element-wise float multiplication
 * capped at 255.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace SolviTra.Core.Infrastructure.DataStructures
{
    public class DataHelper
    {
        /// <summary>
        /// Start is the first index strictly above the threshold. End is the first later index
        /// strictly below it, so values equal to the threshold keep the span open. Example:
        /// [0,5,5,0] with threshold 1 gives start 1, end 3.
        /// </summary>
        public static bool GetThresholdPos(float[] projData, float threshold, out int start, out int end, bool backward = false)
        {
            // A scan over a reversed copy serves the backward case, and indices are mapped back
            // afterwards. Backward on [0,5,5,0] gives start 2, end 0, so start is never below end.
            if (backward)
            {
                projData = projData.Reverse().ToArray();
            }

            start = end = -1;
            for (int i = 0; i < projData.Length; i++)
            {
                if (start == -1)
                {
                    if (projData[i] > threshold)
                    {
                        start = i;
                    }
                }
                else
                {
                    if (projData[i] < threshold)
                    {
                        end = i;

                        if (backward)
                        {
                            start = projData.Length - start - 1;
                            end = projData.Length - end - 1;
                        }

                        return true;
                    }
                }
            }

            // No value exceeded the threshold, so the method returns false and both outputs stay
            // -1.
            if (start == -1)
            {
                return false;
            }

            // A span still open at the end of the data closes at the last index.
            end = projData.Length - 1;

            if (backward)
            {
                start = projData.Length - start - 1;
                end = projData.Length - end - 1;
            }

            return true;
        }

        /// <summary>
        /// Sorts a copy, so the caller's list keeps its order. An odd count takes the middle item,
        /// and an even count averages the two middle ones: [4,1,3,2] gives 2.5. An empty list
        /// reaches GetRange(-1, 2), which throws.
        /// </summary>
        public static float Median(List<int> list)
        {
            List<int> sorted = new List<int>(list);

            sorted.Sort();

            if (sorted.Count % 2 == 1)
            {
                int mid_index = sorted.Count / 2;

                int median = sorted[mid_index];

                return median;
            }
            else
            {
                int mid_index = sorted.Count / 2 - 1;

                List<int> medianPart = sorted.GetRange(mid_index, 2);

                return (float)medianPart.Average();
            }
        }

        public static float[] floatArrayMultiply(float[] src1, float[] src2)
        {
            if (src1.Length != src2.Length)
            {
                throw new ArgumentException("Arrays must be of the same length.");
            }
            float[] dst = new float[src1.Length];

            // Each iteration writes only its own index, so the parallel writes never overlap. Only
            // the upper bound is clamped, so 20 times 20 gives 255.
            Parallel.For(0, src1.Length, i =>
            {
                dst[i] = Math.Min(src1[i] * src2[i], 255f);
            });

            return dst;
        }
    }
}
