/*
 * Produces two-digit hex intensities that stay fixed for each run of seven indices. The first run
 * gets 255, and later runs take values from a breadth-first walk of a lazily built binary tree
 * that keeps halving the range around 128, giving 128, 64, 192, 32, 96, 160, 224, 16 and so on.
 * The walker only moves forward and throws once the tree's seven levels run out.
 */
using System;

namespace SolviTra.Core.Infrastructure.Etc
{
    class IntensityGenerator
    {
        int Current { get; set; }
        /// <summary>
        /// Current changes only on index 0 or a multiple of 7, and each multiple-of-7 call advances
        /// the walk once. For example, 7 gives 128 and 14 gives 64, while 896 asks for a 128th node
        /// and throws.
        /// </summary>
        public string NextIntensity(int index)
        {
            if (index == 0)
            {
                Current = 255; // 생성기 처음 초기화할 때!
            }
            else if (index % 7 == 0)
            {
                if (Walker is null)
                {
                    Walker = new IntensityValueWalker();
                }
                else
                {
                    Walker.MoveNext();
                }

                Current = Walker.Current.Value;
            }

            // "X" gives unpadded uppercase hex, so walk values below 16, such as 8, become "8" and
            // are padded here to "08".
            string hex = Current.ToString("X");
            if (hex.Length == 1)
            {
                hex = "0" + hex;
            }

            return hex;
        }

        IntensityValueWalker Walker { get; set; } = null;
    }

    class IntensityValue
    {
        IntensityValue _ChildA = null;
        IntensityValue _ChildB = null;

        public IntensityValue(IntensityValue parent, int value, int level)
        {
            if (level > 7) throw new Exception("There are no more colors left");

            Value = value;
            Parent = parent;
            Level = level;
        }

        public int Level { get; set; }
        public int Value { get; set; }
        public IntensityValue Parent { get; set; }
        /// <summary>
        /// Children are built on first access and cached. The offset 1 &lt;&lt; (7 - Level) halves
        /// at each level, 64 around the root 128 and then 32 below that, so levels 1 to 7 hold 127
        /// values and reaching level 8 throws.
        /// </summary>
        public IntensityValue ChildA => _ChildA ?? (_ChildA = new IntensityValue(this, Value - (1 << (7 - Level)), Level + 1));
        public IntensityValue ChildB => _ChildB ?? (_ChildB = new IntensityValue(this, Value + (1 << (7 - Level)), Level + 1));
    }

    class IntensityValueWalker
    {
        public IntensityValueWalker()
        {
            Current = new IntensityValue(null, 128, 1);
        }

        public IntensityValue Current { get; set; }

        public void MoveNext()
        {
            if (Current.Parent == null)
            {
                Current = Current.ChildA;
                return;
            }

            if (Current.Parent.ChildA == Current)
            {
                Current = Current.Parent.ChildB;
                return;
            }

            // Current was a right child, so this climbs while still on a right child and counts
            // the levels. It then crosses to the next subtree and descends that many ChildA steps,
            // e.g. from 96 up to 64, over to 192 and down to 160.
            int jumpCount = 1;
            Current = Current.Parent;
            while (Current.Parent != null && Current == Current.Parent.ChildB)
            {
                Current = Current.Parent;
                jumpCount++;
            }

            // 왼쪽 끝까지 올라갔나요 ? => 결국 한칸 떨어진 곳을 도달하지는 못했지만 한칸 떨어진 곳에서 ChildA로 끝까지 도달하여 한칸 떨어진 곳을 구현한 상태입니다.
            if (Current.Parent != null)
            {
                Current = Current.Parent.ChildB;
            }
            else
            {
                // 버텍스가 빠져있는 탓에 왼뿌리로 하나 더 내려간 상태이므로 보정.
                jumpCount++;
            }

            for (int i = 0; i < jumpCount; i++)
            {
                Current = Current.ChildA;
            }
        }
    }
}
