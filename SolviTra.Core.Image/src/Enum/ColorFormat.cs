/*
 * Lists gray, three-channel BGR and four-channel BGRA color layouts.
 */
namespace SolviTra.Core.Image.Enum
{
    public enum ColorFormat
    {
        Gray,
        BGR,
        BGRA
    }
}
