/*
 * Two-valued flag choosing conversion toward the object or the container.
 */
namespace SolviTra.Core.VisualTree.Helpers
{
    public enum ConvertDirection
    {
        ToObject,
        ToContainer
    }
}
