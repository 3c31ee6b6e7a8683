/*
 * Produces a deep copy as TBase, or overwrites this object from a source, reporting success.
 */
namespace SolviTra.Core.Infrastructure
{
    public interface IDeepCopyable<TBase>
    {
        TBase DeepCopy();
        bool DeepCopyFrom(TBase source);
    }
}
