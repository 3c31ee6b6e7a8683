/*
 * Checks MakeDivisible rounding a value to a multiple of a divisor.
 */
using SolviTra.Core.Infrastructure.Helpers;
using Xunit;

namespace SolviTra.Tests.Infrastructure;

public class MathHelperTests
{
    [Fact]
    public void MakeDivisible_RoundsToMultipleNotBelowNinetyPercent()
    {
        Assert.Equal(8, MathHelper.MakeDivisible(3, 8));
        Assert.Equal(32, MathHelper.MakeDivisible(30, 8));
        // 36 rounds to 32, under 0.9 * 36 = 32.4, so the next multiple, 64, is taken.
        Assert.Equal(64, MathHelper.MakeDivisible(36, 32));
    }
}
