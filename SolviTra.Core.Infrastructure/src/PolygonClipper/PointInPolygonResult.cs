/*
 * The public and internal result enums number their cases differently, so a cast between them
 * gives the wrong meaning.
 */
using System;

namespace SolviTra.Core.Infrastructure.PolygonClipper
{

    [Flags]
    public enum PointInPolygonResult
    {
        IsOn = 0,
        IsInside = 1,
        IsOutside = 2
    };

    internal enum PipResult
    {
        Inside = 0,
        Outside = 1,
        OnEdge = 2
    };
}
