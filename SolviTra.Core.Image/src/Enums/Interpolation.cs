/*
 * Lists nearest-neighbour and linear interpolation choices.
 */
namespace SolviTra.Core.Image.Enums
{
    public enum Interpolation
    {
        Nearest,
        Linear,
    }
}
