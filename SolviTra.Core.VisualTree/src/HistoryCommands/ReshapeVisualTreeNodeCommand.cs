/*
 * Records the replacement of a visual tree node's shape as an undoable history step. The
 * constructor captures the node's shape at that moment alongside the requested one. Forward
 * assigns the requested shape and Backward puts the captured one back, both by reference, so later
 * changes to either shape object also show on redo or undo.
 */
using SolviTra.Core.Infrastructure.History;
using SolviTra.Core.VisualTree.Common;
using SolviTra.Core.VisualTree.Shapes;

namespace SolviTra.Core.VisualTree.HistoryCommands
{
    public class ReshapeVisualTreeNodeCommand : HistoryCommand
    {

        private bool disposedValue = false;

        public ReshapeVisualTreeNodeCommand(VisualTreeNode source, Shape shape)
        {
            Source = source;
            PrevShape = source.Shape;
            NextShape = shape;
        }

        protected override void Dispose(bool disposing)
        {
            // The flag lets repeated Dispose calls reach the base only once.
            if (!disposedValue)
            {
                disposedValue = true;
                base.Dispose(disposing);
            }
        }

        #region Private Members

        private VisualTreeNode Source { get; }
        private Shape PrevShape { get; }
        private Shape NextShape { get; }

        #endregion

        // 각자 도메인에 있는 커맨드가 실행할 커맨드를 정의한 것이다.
        // 어떤 도메인에 특화된 또는 Domain 관점에서 Service 관점에서 Command 가 정의되어 있다.
        #region HistoryCommand Override

        protected override void Forward() => Source.Shape = NextShape;

        protected override void Backward() => Source.Shape = PrevShape;

        #endregion

    }
}
