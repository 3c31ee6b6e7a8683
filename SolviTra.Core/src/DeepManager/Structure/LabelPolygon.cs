/*
 * An inspection object type that adds no members of its own.
 */
namespace DeepManager.Structure
{
    public class LabelPolygon : InspObject
    {
    }
}
