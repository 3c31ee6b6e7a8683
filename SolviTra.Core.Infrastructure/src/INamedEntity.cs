/*
 * Identifies an entity by a long ID; the tree and visitor types constrain to it.
 */
namespace SolviTra.Core.Infrastructure
{
    public interface INamedEntity
    {
        long EntityID { get; }
    }
}
