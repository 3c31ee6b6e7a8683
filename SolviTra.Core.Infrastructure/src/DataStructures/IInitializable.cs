/*
 * Objects that save to and load from a path and can be activated, each step reporting success.
 */
namespace SolviTra.Core.Infrastructure.DataStructures
{
    public interface IInitializable
    {
        bool IsLoaded { get; }
        bool IsActivated { get; }

        bool Save(string path);
        bool Load(string path);

        bool Activate();
    }
}
