using Newtonsoft.Json;

namespace SolviTra.Core.Infrastructure.Spatials;

/// <summary>
/// Value is a plain double with no unit stored; ToPixel and ToWorld only change the type.
/// </summary>
[JsonObject(IsReference = false)]
public struct Length
{
    /// <summary> 디폴트 생성자. </summary>
    public Length()
    {
        this.Value = 0;
    }

    /// <summary> 생성자. </summary>
    /// <param name="value"> 초기값. </param>
    public Length(double value)
    {
        this.Value = value;
    }

    /// <summary> 길이. </summary>
    [JsonProperty]
    public double Value { get; private set; }

    /// <summary> 픽셀 단위로 소수점 이하를 버린 정수를 반환한다. </summary>
    /// <returns>Value의 소수점 이하를 버린 정수.</returns>
    public int ToPixel()
    {
        // Truncates toward zero: 2.9 gives 2 and -2.9 gives -2.
        return (int)Value;
    }

    /// <summary> 월드 단위, 즉 double형식을 반환한다. </summary>
    /// <returns>Value. </returns>
    public double ToWorld()
    {
        return Value;
    }
}
