/*
 * Six alignment modes: Left, Center, Right, Top, Middle and Bottom.
 */
namespace SolviTra.Core.VisualTree.Helpers
{
    public enum AlignItemMode
    {
        Left,
        Center,
        Right,
        Top,
        Middle,
        Bottom
    }
}
