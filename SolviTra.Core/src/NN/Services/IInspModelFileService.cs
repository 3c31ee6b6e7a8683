/*
 * Manages a tree of directories and inspection models below RootNode. It offers lookup by name,
 * creation, overwrite, moving, renaming and deletion, and each change returns a bool for success.
 * Refresh rebuilds the view of the tree.
 */
using SolviTra.Core.DeepManager.Core.Infomation;

namespace SolviTra.Core.NN.Services
{
    public interface IInspModelFileService
    {
        DirNode RootNode { get; }

        void Refresh();

        bool IsValidName(string inspModelName);
        bool Contains(DirNode parentNode, string inspModelName);
        bool ContainsDirectory(DirNode parentNode, string dirName);
        /// <summary>
        /// Returns null when no inspection model has that name.
        /// </summary>
        DirNode? Find(string inspModelName);

        bool NewInspModel(DirNode parentNode, ProjectInfo newInspModel);
        bool NewDirectory(DirNode parentNode, string dirName);
        bool OverwriteInspModel(ProjectInfo newInspModel);

        bool Move(DirNode node, DirNode newParent);
        bool ChangeName(DirNode node, string newName);
        bool Delete(DirNode node);
    }
}
