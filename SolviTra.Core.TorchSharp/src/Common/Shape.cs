/*
 * Holds a channel, width and height triple that describes the tensor sizes reported by the module
 * interfaces.
 */
namespace SolviTra.Core.TorchSharp.Common;

public struct Shape
{
    public Shape(long channel, long width, long height)
    {
        Channel = channel;
        Width = width;
        Height = height;
    }

    public long Channel { get; set; }
    public long Width { get; set; }
    public long Height { get; set; }


    /// <summary>
    /// A shape is empty if any dimension is zero or negative; for example, (1, 0, 5) counts as
    /// empty.
    /// </summary>
    public readonly bool IsEmpty() => !(Channel > 0 && Height > 0 && Width > 0);


}
