using Newtonsoft.Json;

namespace SolviTra.Core.Infrastructure.Spatials;

/// <summary>
/// 3-D point, e.g. a triangulated point in camera space.
/// </summary>
[JsonObject(IsReference = false)]
public class Vector3d
{
    public Vector3d(double x, double y, double z)
    {
        X = x;
        Y = y;
        Z = z;
    }

    [JsonProperty]
    public double X { get; set; }
    [JsonProperty]
    public double Y { get; set; }
    [JsonProperty]
    public double Z { get; set; }
}
