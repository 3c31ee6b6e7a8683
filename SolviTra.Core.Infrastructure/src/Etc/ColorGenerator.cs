/*
 * Hands out colors from a fixed table of packed ARGB codes, one per call in table order, wrapping
 * to the first entry after the last. The table is shared by every instance, while each instance
 * keeps its own cursor. Rewind moves that cursor back one step, so the next call repeats the color
 * just returned.
 */
using System.Collections.Generic;
using System.Security.Cryptography;
using System;
using System.Linq;
using System.Drawing;

namespace SolviTra.Core.Infrastructure.Etc
{
    public class ColorGenerator
    {
        static List<uint> MaxContrastColorCodes { get; } = new()
        {
            0xFF00FF00, 0xFF0000FF, 0xFFFF0000, 0xFF01FFFE, 0xFFFFA6FE, 0xFFFFDB66, 0xFF006401, 0xFF010067, 0xFF95003A,
            0xFF007DB5, 0xFFFF00F6, 0xFFFFEEE8, 0xFF774D00, 0xFF90FB92, 0xFF0076FF, 0xFFD5FF00, 0xFFFF937E, 0xFF6A826C,
            0xFFFF029D, 0xFFFE8900, 0xFF7A4782, 0xFF7E2DD2, 0xFF85A900, 0xFFFF0056, 0xFFA42400, 0xFF00AE7E, 0xFF683D3B,
            0xFFBDC6FF, 0xFF263400, 0xFFBDD393, 0xFF00B917, 0xFF9E008E, 0xFF001544, 0xFFC28C9F, 0xFFFF74A3, 0xFF01D0FF,
            0xFF004754, 0xFFE56FFE, 0xFF788231, 0xFF0E4CA1, 0xFF91D0CB, 0xFFBE9970, 0xFF968AE8, 0xFFBB8800, 0xFF43002C,
            0xFFDEFF74, 0xFF00FFC6, 0xFFFFE502, 0xFF620E00, 0xFF008F9C, 0xFF98FF52, 0xFF7544B1, 0xFFB500FF, 0xFF00FF78,
            0xFFFF6E41, 0xFF005F39, 0xFF6B6882, 0xFF5FAD4E, 0xFFA75740, 0xFFA5FFD2, 0xFFFFB167, 0xFF009BFF, 0xFFE85EBE,
        };
        int Index { get; set; } = 0;

        public Color NextMaxContrastColor()
        {
            // Post-increment reads the entry at the cursor and then advances it; the wrap check
            // below keeps Index inside the table, which Rewind depends on.
            uint colorCode = MaxContrastColorCodes[Index++];
            if (Index >= MaxContrastColorCodes.Count)
            {
                Index = 0;
            }
            // Each shift moves one channel into the low byte and the byte cast drops the higher
            // bits, e.g. 0xFF0000FF gives a 255, r 0, g 0, b 255.
            var a = (byte)(colorCode >> 24);
            var r = (byte)(colorCode >> 16);
            var g = (byte)(colorCode >> 8);
            var b = (byte)(colorCode >> 0);

            return Color.FromArgb(a, r, g, b);
        }
        public void Rewind()
        {
            Index--;
            if (Index < 0)
            {
                Index = MaxContrastColorCodes.Count - 1;
            }
        }

        IntensityGenerator IntensityGenerator { get; } = new IntensityGenerator();
    }
}
