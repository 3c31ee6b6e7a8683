/*
 * Abstract base for tree nodes. It names the node type and declares Add and Remove for subclasses
 * to implement. It offers an overridable OnTreeChanged hook that receives a change mode and the
 * affected nodes, and follows the standard dispose pattern. It also defines the exception type
 * meant for a leaf that is asked for children.
 */
using SolviTra.Core.DeepManager.Core.Infomation;
using SolviTra.Core.Infrastructure;
using SolviTra.Core.Infrastructure.DataStructures;
using SolviTra.Core.Infrastructure.Logging;
using SolviTra.Core.Infrastructure.Spatials;

namespace SolviTra.Core.DeepManager.Core.Structure
{
    public abstract class TreeNode : NamedEntity, IDisposable
    {
        public delegate void OutdatedEventHandler(TreeNode sender);
        public abstract string TreeNodeName { get; }

        private TransformMatrix _localTransform = new TransformMatrix();
        private TransformMatrix OriginTransformCache { get; set; } = new TransformMatrix();

        #region IDisposable Support
        private bool disposedValue = false;

        public TreeNode() { }

        public abstract void Add(TreeNode child);

        public abstract void Remove(TreeNode child);

        protected virtual void OnTreeChanged(TreeChangedMode mode, IList<TreeNode> nodes)
        {

        }

        /// <summary>
        /// Guarded by disposedValue, so only the first call does any work and any later Dispose
        /// call returns immediately.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (!disposedValue)
            {
                if (disposing)
                {
                }

                disposedValue = true;
            }
        }

        public void Dispose()
        {
            Dispose(true);
        }
        #endregion

        public class LeafNodeHasNoChildException : Exception
        {
            public LeafNodeHasNoChildException()
            : base("LeafNode는 자식 노드가 없음") { }
        }
    }
}
