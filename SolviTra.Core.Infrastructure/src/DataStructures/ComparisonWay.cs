/*
 * Four ways to compare a value: above, below, inside or outside a range.
 */
namespace SolviTra.Core.Infrastructure.DataStructures
{
    public enum ComparisonWay
    {
        Greater,
        Less,
        InRange,
        OutRange,
    }
}
