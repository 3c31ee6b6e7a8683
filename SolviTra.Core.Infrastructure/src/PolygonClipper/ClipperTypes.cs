/*
 * Internal clipper enums. VertexFlags values are separate bits, so OpenStart with LocalMax is 5.
 */
using System;

namespace SolviTra.Core.Infrastructure.PolygonClipper
{

    internal enum HorzPosition { Bottom, Middle, Top };

    [Flags]
    internal enum VertexFlags
    {
        None = 0,
        OpenStart = 1,
        OpenEnd = 2,
        LocalMax = 4,
        LocalMin = 8
    }

    internal enum JoinWith { None, Left, Right };
}
