/*
 * Lines up, equalizes in size, or mirrors visual tree nodes. AlignNodes asks
 * GetAlignDeltaPositions for one movement vector per node; that method first finds a reference
 * coordinate through the mode-specific GetAlignReferenceNode overload. The moves are then wrapped
 * as AddPositionVisualTreeNodeCommand entries in one HistoryCommandGroup. ResizeNodes works the
 * same way, using GetResizeDeltaSizes and ResizeTreeNodeCommand, but its deltas are scale factors
 * rather than offsets. Both depend on the delta list matching their node list index by index.
 * FlipNode changes positions and rotations directly, without building commands.
 */
using SolviTra.Core.Infrastructure.History;
using SolviTra.Core.Infrastructure.Spatials;
using SolviTra.Core.VisualTree.Common;
using SolviTra.Core.VisualTree.HistoryCommands;

namespace SolviTra.Core.VisualTree.Helpers
{
    /// <summary>
    /// 트리에 노드 정렬에 관한 기능을 정의한 클래스
    /// </summary>
    public static class VisualTreeNodeAlignHelper
    {
        /// <summary>
        /// Moves the nodes so their left, center, right, top, middle or bottom edges line up. All
        /// the moves go in as one command group, so a single history step covers the whole
        /// alignment.
        /// </summary>
        public static void AlignNodes(List<VisualTreeNode> targetNodes, AlignItemMode alignMode, HistoryService historyService)
        {
            List<Vector2d> deltas = GetAlignDeltaPositions(targetNodes, alignMode);
            // Fewer than two deltas leaves nothing to align against. This happens for a null or
            // empty list, a single node with a parent, or Center and Middle when every node
            // already shares that center, since those cases break out before adding any delta.
            if (deltas.Count < 2)
                return;
            List<HistoryCommand> commands = new List<HistoryCommand>();
            // Deltas are paired by index with the nodes that got one: a null node or one with a
            // null Parent is skipped there and adds no delta, so it is left out here too.
            List<VisualTreeNode> movedNodes = targetNodes.Where(node => node != null && node.Parent != null).ToList();
            // movedNodes[i] is matched with deltas[i]. Both lists come from the same filter in the
            // same order, so their counts match.
            for (int i = 0; i < movedNodes.Count(); i++)
            {
                commands.Add(new AddPositionVisualTreeNodeCommand(movedNodes.ElementAt(i), deltas.ElementAt(i), false));
            }
            // Grouping the position commands makes the whole alignment a single unit for
            // HistoryService.Do.
            HistoryCommandGroup cmd = new HistoryCommandGroup(commands);
            // Without a history service the group is executed at once and is not recorded
            // anywhere.
            if (historyService == null)
                cmd.Execute();
            else
                historyService?.Do(cmd);
        }

        /// <summary>
        /// Gives the nodes the same width, height or both, scaling each one toward a reference
        /// node. The reference is the node whose global bound has the smallest Y.
        /// </summary>
        public static void ResizeNodes(List<VisualTreeNode> targetNodes, ResizeItemMode resizeMode, HistoryService historyService)
        {
            List<Vector2d> deltas = GetResizeDeltaSizes(targetNodes, resizeMode);
            // No resize happens for fewer than two nodes, when any node is rotated or the reference
            // size is zero (the delta list comes back empty).
            if (deltas.Count < 2)
                return;
            // Each delta here is a pair of scale factors, not an offset. For example, (2, 1)
            // doubles a node's width and leaves its height alone.
            List<HistoryCommand> commands = new List<HistoryCommand>();
            // This matches targetNodes[i] with deltas[i]. That works because a non-empty delta
            // list from GetResizeDeltaSizes holds exactly one entry per node, with (1, 1) for
            // nodes that cannot be scaled.
            for (int i = 0; i < targetNodes.Count(); i++)
            {
                commands.Add(new ResizeTreeNodeCommand(targetNodes.ElementAt(i), deltas.ElementAt(i)));
            }
            // Unlike AlignNodes, this method has no direct-execute branch: the group is handed
            // straight to historyService.Do.
            historyService.Do(new HistoryCommandGroup(commands));
        }

        /// <summary>
        /// Mirrors the descendants returned by ChildsRecursive across one local axis. The changes
        /// are made directly on the nodes and are not recorded as history commands.
        /// </summary>
        public static void FlipNode(VisualTreeNode targetNode, bool isHorizontal)
        {
            // A node with no children has nothing to mirror, so it returns before collecting
            // descendants.
            if (!targetNode.Childs.Any())
                return;

            List<VisualTreeNode> nodes = targetNode.ChildsRecursive();

            foreach (var node in nodes)
            {
                // A horizontal flip negates X and a vertical flip negates Y. For example, a
                // horizontal flip turns (10, 5) into (-10, 5), and a vertical flip turns it into
                // (10, -5).
                node.Position = isHorizontal ? new Vector2d(-node.Position.X, node.Position.Y) : new Vector2d(node.Position.X, -node.Position.Y);
                // A mirror reverses the direction of turning, so the rotation is negated as well.
                // For example, 0.5 radians becomes -0.5.
                node.Rotation = -node.Rotation;
            }
        }

        /// <summary>
        /// Returns one scale pair per node, or an empty list when nothing should be resized. The
        /// reference size comes from the four-argument GetAlignReferenceNode. Example: bounds at
        /// Y=10 with width 200 and at Y=50 with width 100 give a reference width of 200 and deltas
        /// (1, 1) and (2, 1).
        /// </summary>
        public static List<Vector2d> GetResizeDeltaSizes(List<VisualTreeNode> targetNodes, ResizeItemMode resizeMode)
        {
            List<Vector2d> deltas = new List<Vector2d>();
            double dx = 0, dy = 0, refNodWidth = 0, refNodHeight = 0;
            if (targetNodes == null || targetNodes.Count == 0)
                return deltas;

            switch (resizeMode)
            {
                case ResizeItemMode.SameWidth:
                    GetAlignReferenceNode(targetNodes, ref dx, ref dy, ref refNodWidth, ref refNodHeight);
                    // If any node's rotation is not a multiple of 90 degrees, the switch exits
                    // with an empty list. ResizeNodes then does nothing, because the count is
                    // below two.
                    if (CheckRotatedNodeExist(targetNodes))
                        break;
                    foreach (VisualTreeNode node in targetNodes)
                    {
                        // A zero reference width gives no deltas at all. A node of zero width can't
                        // be scaled, so it keeps scale (1, 1) and the deltas stay paired with the
                        // nodes by index in ResizeNodes.
                        if (refNodWidth == 0)
                            break;
                        if (node.GlobalBound.Width == 0)
                        {
                            deltas.Add(new Vector2d(1, 1));
                            continue;
                        }
                        double scaleX = 1, scaleY = 1;

                        // Equal widths keep the factor at exactly 1 instead of the result of a
                        // division.
                        if (refNodWidth != node.GlobalBound.Width)
                            scaleX = refNodWidth / node.GlobalBound.Width;
                        // In SameWidth the Y factor stays 1, so heights are left as they are.
                        deltas.Add(new Vector2d(scaleX, scaleY));
                    }
                    break;

                case ResizeItemMode.SameHeight:
                    GetAlignReferenceNode(targetNodes, ref dx, ref dy, ref refNodWidth, ref refNodHeight);
                    if (CheckRotatedNodeExist(targetNodes))
                        break;
                    foreach (VisualTreeNode node in targetNodes)
                    {
                        // SameHeight mirrors SameWidth on the vertical side. Example: a reference
                        // height of 40 against a node of height 80 gives (1, 0.5).
                        if (refNodHeight == 0)
                            break;
                        // A zero-height node keeps (1, 1), which keeps the list index-aligned with
                        // the nodes.
                        if (node.GlobalBound.Height == 0)
                        {
                            deltas.Add(new Vector2d(1, 1));
                            continue;
                        }
                        double scaleX = 1, scaleY = 1;

                        if (refNodHeight != node.GlobalBound.Height)
                            scaleY = refNodHeight / node.GlobalBound.Height;
                        deltas.Add(new Vector2d(scaleX, scaleY));
                    }
                    break;

                case ResizeItemMode.SameSize:
                    GetAlignReferenceNode(targetNodes, ref dx, ref dy, ref refNodWidth, ref refNodHeight);
                    if (CheckRotatedNodeExist(targetNodes))
                        break;
                    foreach (VisualTreeNode node in targetNodes)
                    {
                        // Either reference side being zero stops the loop before anything is
                        // added, so a non-empty result is never partly filled.
                        if (refNodWidth == 0 || refNodHeight == 0)
                            break;
                        // A node with either side zero gets (1, 1) on both axes, even if its other
                        // side could be scaled.
                        if (node.GlobalBound.Width == 0 || node.GlobalBound.Height == 0)
                        {
                            deltas.Add(new Vector2d(1, 1));
                            continue;
                        }
                        double scaleX = 1, scaleY = 1;

                        // Each factor is computed when its own side differs. Example: reference
                        // 200x100 against a 100x25 node gives (2, 4).
                        if (refNodWidth != node.GlobalBound.Width)
                            scaleX = refNodWidth / node.GlobalBound.Width;
                        if (refNodHeight != node.GlobalBound.Height)
                            scaleY = refNodHeight / node.GlobalBound.Height;

                        deltas.Add(new Vector2d(scaleX, scaleY));
                    }
                    break;
            }

            // The list either is empty or has exactly targetNodes.Count entries. A resizeMode the
            // switch does not handle also leaves it empty.
            return deltas;
        }

        /// <summary>
        /// 얼라인 타겟 grid들의 delta X, Y 좌표들을 계산함
        /// </summary>
        private static List<Vector2d> GetAlignDeltaPositions(List<VisualTreeNode> targetNodes, AlignItemMode alignMode)
        {
            // Each delta is an offset in the local frame of the node's parent. One delta is added
            // for each node that is non-null and has a parent, in list order.
            List<Vector2d> deltas = new List<Vector2d>();
            Vector2d pos = new Vector2d();
            double dx = 0, dy = 0, refNodX = 0, refNodY = 0, refNodWidth = 0, refNodHeight = 0;
            if (targetNodes == null || targetNodes.Count == 0)
                return deltas;

            switch (alignMode)
            {
                // Left: the reference is the smallest global left edge. Each node's global
                // position is moved to that edge plus half its own width.
                case AlignItemMode.Left:
                    GetAlignReferenceNode(targetNodes, ref refNodX, ref refNodY, ref refNodWidth, ref refNodHeight, AlignItemMode.Left);

                    foreach (VisualTreeNode node in targetNodes)
                    {
                        if (node == null || node.Parent == null)
                            continue;

                        double deltaPosition = 0;
                        double nodesWidth = node.GlobalBound.Width;
                        if (nodesWidth != 0)
                        {
                            deltaPosition = nodesWidth / 2;
                        }

                        // Example: reference left edge 100 and a node of width 40 give a target of
                        // 120. If GlobalPositionX is 300, the delta is (-180, 0).
                        dx = refNodX + deltaPosition;
                        dy = node.GlobalBound.Y;

                        pos = new Vector2d(dx, dy);
                        // Only the aligned axis goes into the delta, so the node never moves
                        // vertically here.
                        Vector2d alignDelta = new Vector2d(pos.X - node.GlobalPositionX, 0);
                        // The global offset is turned by the inverse of the parent's global
                        // rotation so that it applies in the parent's frame. The matrix carries
                        // only that rotation, so the vector is turned but not shifted.
                        TransformMatrix tm = new TransformMatrix(0, 0, node.Parent.GlobalTransform.Inverse().Rotation);
                        Vector2d alignDeltaLocal = tm.Transform(alignDelta);
                        deltas.Add(alignDeltaLocal);
                    }
                    break;

                case AlignItemMode.Center:
                    // If every bound center X equals the first node's, the nodes are already
                    // centered. The loop is skipped and the empty result makes AlignNodes return.
                    bool isAllCenterSettled = targetNodes.All(node => node.GlobalBound.Center.X == targetNodes[0].GlobalBound.Center.X);
                    if (isAllCenterSettled)
                        break;

                    // For Center, refNodX comes back as the midpoint between the leftmost left
                    // edge and a chosen right edge.
                    GetAlignReferenceNode(targetNodes, ref refNodX, ref refNodY, ref refNodWidth, ref refNodHeight, AlignItemMode.Center);

                    foreach (VisualTreeNode node in targetNodes)
                    {
                        if (node == null || node.Parent == null)
                            continue;

                        // Every node's global position goes to the same X, with no half-width
                        // offset. The node's position is compared directly against the shared
                        // midpoint.
                        dx = refNodX;
                        dy = node.GlobalBound.Y;

                        pos = new Vector2d(dx, dy);
                        Vector2d alignDelta = new Vector2d(pos.X - node.GlobalPositionX, 0);
                        TransformMatrix tm = new TransformMatrix(0, 0, node.Parent.GlobalTransform.Inverse().Rotation);
                        Vector2d alignDeltaLocal = tm.Transform(alignDelta);
                        deltas.Add(alignDeltaLocal);
                    }
                    break;

                // Right: the reference is the largest global right edge. Each node's global
                // position is moved to that edge minus half its width.
                case AlignItemMode.Right:
                    GetAlignReferenceNode(targetNodes, ref refNodX, ref refNodY, ref refNodWidth, ref refNodHeight, AlignItemMode.Right);

                    foreach (VisualTreeNode node in targetNodes)
                    {
                        if (node == null || node.Parent == null)
                            continue;

                        double deltaPosition = 0;
                        double nodesWidth = node.GlobalBound.Width;
                        if (nodesWidth != 0)
                        {
                            deltaPosition = nodesWidth / 2;
                        }
                        // Example: reference right edge 500 and width 40 give a target of 480.
                        dx = refNodX - deltaPosition;
                        dy = node.GlobalBound.Y;

                        pos = new Vector2d(dx, dy);
                        Vector2d alignDelta = new Vector2d(pos.X - node.GlobalPositionX, 0);
                        TransformMatrix tm = new TransformMatrix(0, 0, node.Parent.GlobalTransform.Inverse().Rotation);
                        Vector2d alignDeltaLocal = tm.Transform(alignDelta);
                        deltas.Add(alignDeltaLocal);
                    }
                    break;

                // Top: the reference is the smallest global top Y. Each node's global position is
                // moved to that Y plus half its height.
                case AlignItemMode.Top:
                    GetAlignReferenceNode(targetNodes, ref refNodX, ref refNodY, ref refNodWidth, ref refNodHeight, AlignItemMode.Top);

                    foreach (VisualTreeNode node in targetNodes)
                    {
                        if (node == null || node.Parent == null)
                            continue;

                        double deltaPosition = 0;
                        double nodesHeight = node.GlobalBound.Height;
                        if (nodesHeight != 0)
                        {
                            deltaPosition = nodesHeight / 2;
                        }
                        dx = node.GlobalBound.X;
                        // Example: a top of 20 and a node height of 60 give a target Y of 50.
                        dy = refNodY + deltaPosition;

                        pos = new Vector2d(dx, dy);
                        // Only the Y offset is used, so the node keeps its X position.
                        Vector2d alignDelta = new Vector2d(0, pos.Y - node.GlobalPositionY);
                        TransformMatrix tm = new TransformMatrix(0, 0, node.Parent.GlobalTransform.Inverse().Rotation);
                        Vector2d alignDeltaLocal = tm.Transform(alignDelta);
                        deltas.Add(alignDeltaLocal);
                    }
                    break;

                case AlignItemMode.Middle:
                    // If every bound center Y already matches the first node's, the list stays
                    // empty and AlignNodes returns.
                    bool isAllMiddleSettled = targetNodes.All(node => node.GlobalBound.Center.Y == targetNodes[0].GlobalBound.Center.Y);
                    if (isAllMiddleSettled)
                        break;

                    // For Middle, refNodY comes back as the midpoint of the vertical span found by
                    // the overload.
                    GetAlignReferenceNode(targetNodes, ref refNodX, ref refNodY, ref refNodWidth, ref refNodHeight, AlignItemMode.Middle);

                    foreach (VisualTreeNode node in targetNodes)
                    {
                        if (node == null || node.Parent == null)
                            continue;

                        dx = node.GlobalBound.X;
                        // Every node's global Y position goes to the shared midpoint, with no
                        // half-height offset.
                        dy = refNodY;

                        pos = new Vector2d(dx, dy);
                        Vector2d alignDelta = new Vector2d(0, pos.Y - node.GlobalPositionY);
                        TransformMatrix tm = new TransformMatrix(0, 0, node.Parent.GlobalTransform.Inverse().Rotation);
                        Vector2d alignDeltaLocal = tm.Transform(alignDelta);
                        deltas.Add(alignDeltaLocal);
                    }
                    break;

                // Bottom: the reference is the largest global bottom edge, Y plus height. Each
                // node's global position is moved to that edge minus half its height.
                case AlignItemMode.Bottom:
                    GetAlignReferenceNode(targetNodes, ref refNodX, ref refNodY, ref refNodWidth, ref refNodHeight, AlignItemMode.Bottom);

                    foreach (VisualTreeNode node in targetNodes)
                    {
                        if (node == null || node.Parent == null)
                            continue;

                        double deltaPosition = 0;
                        double nodesHeight = node.GlobalBound.Height;
                        if (nodesHeight != 0)
                        {
                            deltaPosition = nodesHeight / 2;
                        }
                        dx = node.GlobalBound.X;
                        // Example: a bottom of 300 and a height of 60 give a target Y of 270.
                        dy = refNodY - deltaPosition;

                        pos = new Vector2d(dx, dy);
                        Vector2d alignDelta = new Vector2d(0, pos.Y - node.GlobalPositionY);
                        TransformMatrix tm = new TransformMatrix(0, 0, node.Parent.GlobalTransform.Inverse().Rotation);
                        Vector2d alignDeltaLocal = tm.Transform(alignDelta);
                        deltas.Add(alignDeltaLocal);
                    }
                    break;
            }

            // For modes that break early, or for a mode the switch does not handle, the list comes
            // back empty.
            return deltas;
        }

        /// <summary>
        /// 정렬 기준 노드
        /// </summary>
        private static void GetAlignReferenceNode(List<VisualTreeNode> targetNodes, ref double refNodX, ref double refNodY, ref double refNodWidth, ref double refNodHeight)
        {
            // A null or empty list returns at once and leaves every ref argument as the caller set
            // it.
            if (targetNodes == null || targetNodes.Count == 0)
                return;

            double currentY = 0;

            // The node with the smallest global bound Y wins. Because the test is strict, the
            // first such node is kept on ties. Its size comes from GlobalBound, but its X and Y
            // come from its local Position. GetResizeDeltaSizes reads only the width and height.
            double tempY = double.MaxValue;
            refNodY = double.MaxValue;
            foreach (var node in targetNodes)
            {
                currentY = node.GlobalBound.Y;
                if (tempY > currentY)
                {
                    tempY = currentY;
                    refNodY = node.Position.Y;
                    refNodX = node.Position.X;
                    refNodWidth = node.GlobalBound.Width;
                    refNodHeight = node.GlobalBound.Height;
                }
            }
        }

        /// <summary>
        /// Finds the reference coordinate for one alignment mode from the nodes' global bounds.
        /// Left and Top keep the first node with the minimum edge, and Right and Bottom keep the
        /// first with the maximum far edge. Center and Middle return the midpoint of a span.
        /// Callers read only refNodX for horizontal modes and refNodY for vertical ones. A null or
        /// empty list leaves the arguments untouched.
        /// </summary>
        private static void GetAlignReferenceNode(List<VisualTreeNode> targetNodes, ref double refNodX, ref double refNodY, ref double refNodWidth, ref double refNodHeight, AlignItemMode alignMode)
        {
            if (targetNodes == null || targetNodes.Count == 0)
                return;

            double currentX = 0, currentY = 0;

            double tempX = 0, tempY = 0;

            switch (alignMode)
            {
                case AlignItemMode.Left:
                    tempX = double.MaxValue;
                    foreach (var node in targetNodes)
                    {
                        currentX = node.GlobalBound.X;
                        if (tempX > currentX)
                        {
                            tempX = currentX;
                            refNodX = node.GlobalBound.X;
                            refNodY = node.GlobalBound.Y;
                            refNodWidth = node.GlobalBound.Width;
                            refNodHeight = node.GlobalBound.Height;
                        }
                    }
                    break;

                case AlignItemMode.Center:
                    double maxCenter = 0, minCenter = 0;
                    // The first pass finds the smallest left edge, which becomes minCenter.
                    tempX = double.MaxValue;
                    foreach (var node in targetNodes)
                    {
                        currentX = node.GlobalBound.X;
                        if (tempX > currentX)
                        {
                            tempX = currentX;
                            refNodX = node.GlobalBound.X;
                            refNodY = node.GlobalBound.Y;
                            refNodWidth = node.GlobalBound.Width;
                            refNodHeight = node.GlobalBound.Height;
                        }
                    }
                    minCenter = refNodX;

                    tempX = double.MinValue;
                    // The second pass picks the node whose center, X plus half a positive width,
                    // is largest, and takes its right edge as maxCenter. A width of zero or less
                    // counts as no offset.
                    foreach (var node in targetNodes)
                    {
                        currentX = node.GlobalBound.X;
                        double currentNodeWidth = node.GlobalBound.Width > 0 ? node.GlobalBound.Width / 2 : 0;
                        if (tempX < currentX + currentNodeWidth)
                        {
                            tempX = currentX + currentNodeWidth;
                            refNodX = node.GlobalBound.X + node.GlobalBound.Width;
                            refNodY = node.GlobalBound.Y + node.GlobalBound.Width;
                            refNodWidth = node.GlobalBound.Width;
                            refNodHeight = node.GlobalBound.Height;
                        }
                    }
                    maxCenter = refNodX;

                    // Example: bounds [100, 140] and [300, 360] give minCenter 100 and maxCenter
                    // 360, so refNodX = 100 + 130 = 230. When the two values are equal, refNodX
                    // keeps the second pass's value, which is the same number.
                    if (Math.Abs(minCenter - maxCenter) > 0)
                    {
                        var tempCenter = Math.Abs((minCenter - maxCenter) / 2);
                        refNodX = minCenter + tempCenter;
                    }

                    break;

                case AlignItemMode.Right:
                    tempX = double.MinValue;
                    foreach (var node in targetNodes)
                    {
                        currentX = node.GlobalBound.X;
                        // Right keeps the largest X + Width. Because the comparison is strict, the
                        // first node with that edge wins on ties.
                        if (tempX < currentX + node.GlobalBound.Width)
                        {
                            tempX = currentX + node.GlobalBound.Width;
                            refNodX = node.GlobalBound.X + node.GlobalBound.Width;
                            refNodY = node.GlobalBound.Y + node.GlobalBound.Width;
                            refNodWidth = node.GlobalBound.Width;
                            refNodHeight = node.GlobalBound.Height;
                        }
                    }
                    break;

                case AlignItemMode.Top:
                    // Top keeps the smallest global Y. The first node wins on ties.
                    tempY = double.MaxValue;
                    foreach (var node in targetNodes)
                    {
                        currentY = node.GlobalBound.Y;
                        if (tempY > currentY)
                        {
                            tempY = currentY;
                            refNodX = node.GlobalBound.X;
                            refNodY = node.GlobalBound.Y;
                            refNodWidth = node.GlobalBound.Width;
                            refNodHeight = node.GlobalBound.Height;
                        }
                    }
                    break;

                case AlignItemMode.Middle:
                    double maxMiddle = 0, minMiddle = 0;
                    // The first pass finds the smallest top Y, which becomes minMiddle.
                    tempY = double.MaxValue;
                    foreach (var node in targetNodes)
                    {
                        currentY = node.GlobalBound.Y;
                        if (tempY > currentY)
                        {
                            tempY = currentY;
                            refNodX = node.GlobalBound.X;
                            refNodY = node.GlobalBound.Y;
                            refNodWidth = node.GlobalBound.Width;
                            refNodHeight = node.GlobalBound.Height;
                        }
                    }
                    minMiddle = refNodY;

                    tempY = double.MinValue;
                    // The second pass picks the node with the largest vertical center and takes
                    // its bottom edge, Y plus height, as maxMiddle.
                    foreach (var node in targetNodes)
                    {
                        currentY = node.GlobalBound.Y;
                        double currentNodeHeight = node.GlobalBound.Height > 0 ? node.GlobalBound.Height / 2 : 0;
                        if (tempY < currentY + currentNodeHeight)
                        {
                            tempY = currentY + currentNodeHeight;
                            refNodX = node.GlobalBound.X + node.GlobalBound.Width;
                            refNodY = node.GlobalBound.Y + node.GlobalBound.Height;
                            refNodWidth = node.GlobalBound.Width;
                            refNodHeight = node.GlobalBound.Height;
                        }
                    }
                    maxMiddle = refNodY;

                    // Example: bounds spanning Y 10 to 30 and Y 100 to 160 give minMiddle 10 and
                    // maxMiddle 160, so refNodY = 10 + 75 = 85. If the difference is not positive,
                    // refNodY keeps the second pass's bottom edge.
                    if ((maxMiddle - minMiddle) > 0)
                    {
                        var middle = Math.Abs((minMiddle - maxMiddle) / 2);
                        refNodY = minMiddle + middle;
                    }

                    break;

                case AlignItemMode.Bottom:
                    tempY = double.MinValue;
                    foreach (var node in targetNodes)
                    {
                        currentY = node.GlobalBound.Y;
                        // Bottom keeps the largest Y + Height. The first node with that edge wins
                        // on ties.
                        if (tempY < currentY + node.GlobalBound.Height)
                        {
                            tempY = currentY + node.GlobalBound.Height;
                            refNodX = node.GlobalBound.X + node.GlobalBound.Width;
                            refNodY = node.GlobalBound.Y + node.GlobalBound.Height;
                            refNodWidth = node.GlobalBound.Width;
                            refNodHeight = node.GlobalBound.Height;
                        }
                    }
                    break;
            }
        }

        /// <summary>
        /// Ratation이 설정된 Grid이 있는지 확인
        /// </summary>
        private static bool CheckRotatedNodeExist(List<VisualTreeNode> targetNodes)
        {
            // A null or empty list counts as having no rotated node.
            if (targetNodes == null || targetNodes.Count == 0)
                return false;

            // Rotation is converted from radians to degrees and tested against multiples of 90.
            // For example, π/2 gives 90 with remainder 0, so it does not count as rotated. π/6
            // gives 30, so it does.
            return targetNodes.Any(node => ((node.Rotation * 180 / Math.PI) % 90 != 0));
        }
    }
}
