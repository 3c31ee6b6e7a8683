/*
 * Resize modes matching items by width, by height, or both.
 */
namespace SolviTra.Core.VisualTree.Helpers
{
    public enum ResizeItemMode
    {
        SameWidth,
        SameHeight,
        SameSize
    }
}
