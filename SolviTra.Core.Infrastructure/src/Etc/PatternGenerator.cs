/*
 * Picks one of seven format templates by index % 7, each marking with {0} which of three
 * two-character slots takes a value.
 */
using System;

namespace SolviTra.Core.Infrastructure.Etc
{
    class PatternGenerator
    {
        public static string NextPattern(int index)
        {
            switch (index % 7)
            {
                case 0: return "{0}0000";
                case 1: return "00{0}00";
                case 2: return "0000{0}";
                case 3: return "{0}{0}00";
                case 4: return "{0}00{0}";
                case 5: return "00{0}{0}";
                case 6: return "{0}{0}{0}";
                // Reached for negative indices, since -1 % 7 is -1.
                default: throw new Exception("Math error");
            }
        }
    }
}
