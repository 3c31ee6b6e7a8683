namespace SolviTra.Core.VisualTree.Helpers;

using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System;
using SolviTra.Core.VisualTree.Common;
using SolviTra.Core.VisualTree.Shapes;
using SolviTra.Core.Infrastructure.Spatials;
using SolviTra.Core.Infrastructure.Visitors;

public static class VisualTreeNodeHelper
{
    /// <summary>
    ///     자신과 자신의 하위 Entity 리스트
    /// </summary>
    /// <param name="treeNode">기준 Entity</param>
    /// <param name="includeSelf">자신을 포함할지 여부</param>
    /// <returns>자신과 자신의 하위 Entity 리스트</returns>
    public static List<VisualTreeNode> ChildsRecursive(this VisualTreeNode treeNode, bool includeSelf = true)
    {
        var visitor = new TreeNodeListVisitor<VisualTreeNode>();
        treeNode.Accept(visitor);
        // RemoveAt(0) assumes the visitor adds the root node first. The Any() check avoids an
        // exception when the list is empty.
        if (!includeSelf)
            if (visitor.AllNodes.Any())
                visitor.AllNodes.RemoveAt(0);

        return visitor.AllNodes;
    }

    /// <summary>
    ///     기준 Entity와 그 하위 Entity들의 모든 Transform 정보를 초기화 (LocalTransform, GlobalTransform)
    /// </summary>
    /// <param name="treeNode">기준 Entity</param>
    public static void ClearLocalTransformRecursive(this VisualTreeNode treeNode)
    {
        var visitor = new TreeNodeListVisitor<VisualTreeNode>();
        treeNode.Accept(visitor);
        foreach (var entity in visitor.AllNodes)
        {
            // Every node visited, including treeNode itself, gets a new TransformMatrix. Only
            // LocalTransform is assigned here.
            entity.LocalTransform = new TransformMatrix();
        }
    }

    /// <summary>
    /// 해당 엔터티의 상대적 Transform 행렬 (origin의 좌표계 기준)
    /// </summary>
    /// <param name="origin">기준</param>
    /// <param name="target">관측 대상</param>
    /// <returns>해당 엔터티의 상대적 Transform 행렬 (origin의 좌표계 기준)</returns>
    public static TransformMatrix RelativeTransform(this VisualTreeNode origin, VisualTreeNode target)
    {
        if (origin.EntityID == target.EntityID)
        {
            return new TransformMatrix();
        }
        else
        {
            // Maps target's global transform into origin's frame: origin's inverse global
            // transform times target's global transform. When both have the same EntityID, the
            // identity is returned without multiplying.
            return origin.GlobalTransformInverse * target.GlobalTransform;
        }
    }

    /// <summary>
    /// Returns every node under targetRoot whose global shape lies inside source's global shape.
    /// targetRoot itself is included, and so is source when it lies in that subtree.
    /// </summary>
    public static List<VisualTreeNode> GetContains(this VisualTreeNode source, VisualTreeNode targetRoot, bool useSourceBound)
    {
        var result = new List<VisualTreeNode>();
        var childs = targetRoot.ChildsRecursive();

        foreach (var child in childs)
        {
            if (source.GlobalShape.Contains(child.GlobalShape, useSourceBound))
            {
                result.Add(child);
            }
        }

        return result;
    }

    public static void KeepGlobalTransform(this VisualTreeNode source, VisualTreeNode parent)
    {
        TransformMatrix newLocalTransform;

        // A null parent means source becomes a root, so its local transform is its whole global
        // transform.
        if (parent == null)
        {
            newLocalTransform = source.GlobalTransform;
        }
        else
        {
            // Works out the local transform that keeps the same global placement under the new
            // parent. Only position and rotation are written back to source. Scale is left as it
            // is.
            newLocalTransform = parent.GlobalTransformInverse * source.GlobalTransform;
        }

        // LocalTransform 업데이트
        source.Position = new Vector2d(newLocalTransform.X, newLocalTransform.Y);

        // Scale은 그대로 유지 (변하지 않음)

        // 회전 업데이트 (Global Rotation 유지)
        source.Rotation = newLocalTransform.Rotation;
    }

    public static DoubleRect BoundingBox(IEnumerable<VisualTreeNode> treeNodes)
    {
        // An empty input returns a default DoubleRect and never reaches PolygonHelper.Bound.
        if (!treeNodes.Any())
        {
            return new DoubleRect();
        }

        // The bounds of all global shapes are combined into one box in global coordinates.
        var globalBounds = PolygonHelper.Bound(treeNodes.Select(n => n.GlobalShape)).Bound;
        return new DoubleRect(globalBounds.X, globalBounds.Y, globalBounds.Width, globalBounds.Height);
    }

    /// <summary>
    /// Gets the center of a collection of nodes by averaging their global positions.
    /// </summary>
    /// <param name="nodes">The collection of nodes.</param>
    /// <returns>The center vector.</returns>
    public static Vector2d Center(IEnumerable<VisualTreeNode> nodes)
    {
        double centerX = 0.0;
        double centerY = 0.0;

        foreach (var node in nodes)
        {
            centerX += node.GlobalPositionX;
            centerY += node.GlobalPositionY;
        }

        // Dividing by Count() gives the mean of the global positions. With an empty sequence both
        // sums are 0 and the count is 0, so the result is NaN. Count() and the foreach each
        // enumerate nodes, so a lazy sequence is evaluated more than once.
        centerX /= nodes.Count();
        centerY /= nodes.Count();

        return new Vector2d(centerX, centerY);
    }

    /// <summary>
    ///     각각의 좌표계를 고려하여 Pixel 좌표계 상의 좌표를 World 좌표계 상의 좌표로 변환
    /// </summary>
    /// <param name="treeNode">기준 리프 VisualTreeNode</param>
    /// <param name="pixelX">World에서 변환하고자 하는 Pixel 좌표(X)</param>
    /// <param name="pixelY">World에서 변환하고자 하는 Pixel 좌표(Y)</param>
    /// <param name="micrometerPerPixel">해당 World의 Pixel 크기. (단위: um)</param>
    /// <param name="worldX">변환된 World 좌표계 기준 Target 좌표(X)</param>
    /// <param name="worldY">변환된 World 좌표계 기준 Target 좌표(Y)</param>
    public static void PixelToWorld(VisualTreeNode treeNode, double pixelX, double pixelY, DoubleSize micrometerPerPixel, out double worldX, out double worldY)
    {
        // Scales the pixel to micrometres, then shifts by half the node's bound so the result is
        // relative to the bound's centre, and adds 0.5. For example, pixel 100 at 2 um/pixel with
        // a bound width of 50 gives 200 - 25 + 0.5 = 175.5. The half-bound is subtracted without
        // scaling, so Bound is taken to be in world units already. WorldToPixel relies on this
        // exact formula to invert it.
        worldX = (pixelX * micrometerPerPixel.Width) - (treeNode.Bound.Width / 2.0) + 0.5;
        worldY = (pixelY * micrometerPerPixel.Height) - (treeNode.Bound.Height / 2.0) + 0.5;
    }

    /// <summary>
    ///     각각의 좌표계를 고려하여 Pixel 좌표계 상의 좌표를 World 좌표계 상의 좌표로 변환
    /// </summary>
    /// <param name="treeNode">기준 리프 Entity</param>
    /// <param name="pixelPoint">World에서 변환하고자 하는 Pixel 좌표</param>
    /// <param name="micrometerPerPixel">해당 World의 Pixel 크기. (단위: um)</param>
    /// <param name="worldPoint">변환된 World 좌표계 기준 Target 좌표</param>
    public static void PixelToWorld(VisualTreeNode treeNode, DoublePoint pixelPoint, DoubleSize micrometerPerPixel, out DoublePoint worldPoint)
        => worldPoint = new DoublePoint
        {
            X = pixelPoint.X * micrometerPerPixel.Width - (treeNode.Bound.Width / 2.0) + 0.5,
            Y = pixelPoint.Y * micrometerPerPixel.Height - (treeNode.Bound.Height / 2.0) + 0.5
        };

    public static void PixelToWorld(VisualTreeNode treeNode, Vector2d pixelPoint, DoubleSize micrometerPerPixel, out Vector2d worldPoint)
        => worldPoint = new Vector2d
        {
            X = pixelPoint.X * micrometerPerPixel.Width - (treeNode.Bound.Width / 2.0) + 0.5,
            Y = pixelPoint.Y * micrometerPerPixel.Height - (treeNode.Bound.Height / 2.0) + 0.5
        };

    /// <summary>
    ///     기준 리프 Entity 좌표계와 Pixel 간의 좌표 변환 (Pixel -> World.   변환 후 Entity 생성에 사용)
    /// </summary>
    /// <param name="treeNode">기준 리프 Entity</param>
    /// <param name="pixelRect">변환 하고자 하는 pixelRect</param>
    /// <param name="micrometerPerPixel">Pixel 크기 (단위: micrometer)</param>
    /// <param name="localWorldRect">변환된 해당 Entity 좌표계 기준 rect</param>
    public static void PixelToWorld(VisualTreeNode treeNode, DoubleRect pixelRect, DoubleSize micrometerPerPixel, out DoubleRect localWorldRect)
    {
        // Only the origin gets the half-bound shift and the 0.5. Width and height are only scaled,
        // because a size has no origin to move.
        localWorldRect =
            new DoubleRect(
                pixelRect.X * micrometerPerPixel.Width - (treeNode.Bound.Width / 2.0) + 0.5,
                pixelRect.Y * micrometerPerPixel.Height - (treeNode.Bound.Height / 2.0) + 0.5,
                pixelRect.Width * micrometerPerPixel.Width,
                pixelRect.Height * micrometerPerPixel.Height);
    }

    /// <summary>
    ///     기준 Image Size좌표계와 Image Size Pixel 간의 좌표 변환 (Pixel -> World.   변환 후 Entity 생성에 사용)
    /// </summary>
    /// <param name="imageSize">기준 Image Size</param>
    /// <param name="pixelPoint">변환 하고자 하는 pixelPoint</param>
    /// <param name="micrometerPerPixel">Pixel 크기 (단위: micrometer)</param>
    /// <param name="worldPoint">변환된 해당 World 좌표계 기준 rect</param>
    public static void PixelToWorld(DoubleSize imageSize, DoublePoint pixelPoint, DoubleSize micrometerPerPixel, out DoublePoint worldPoint)
        => worldPoint = new DoublePoint
        {
            X = pixelPoint.X * micrometerPerPixel.Width - (imageSize.Width / 2.0) + 0.5,
            Y = pixelPoint.Y * micrometerPerPixel.Height - (imageSize.Height / 2.0) + 0.5
        };

    public static void PixelToWorld(DoubleSize imageSize, Vector2d pixelPoint, DoubleSize micrometerPerPixel, out Vector2d worldPoint)
        => worldPoint = new Vector2d
        {
            X = pixelPoint.X * micrometerPerPixel.Width - (imageSize.Width / 2.0) + 0.5,
            Y = pixelPoint.Y * micrometerPerPixel.Height - (imageSize.Height / 2.0) + 0.5
        };
    /// <summary>
    ///     기준 Image Size좌표계와 Image Size Pixel 간의 좌표 변환 (Pixel -> World.   변환 후 Entity 생성에 사용)
    /// </summary>
    /// <param name="imageSize">기준 Image Size</param>
    /// <param name="pixelRect">변환 하고자 하는 pixelRect</param>
    /// <param name="micrometerPerPixel">Pixel 크기 (단위: micrometer)</param>
    /// <param name="localWorldRect">변환된 해당 Entity 좌표계 기준 rect</param>
    public static void PixelToWorld(DoubleSize imageSize, DoubleRect pixelRect, DoubleSize micrometerPerPixel, out DoubleRect localWorldRect)
        => localWorldRect =
            new DoubleRect(
                pixelRect.X * micrometerPerPixel.Width - (imageSize.Width / 2.0) + 0.5,
                pixelRect.Y * micrometerPerPixel.Height - (imageSize.Height / 2.0) + 0.5,
                pixelRect.Size.Width * micrometerPerPixel.Width,
                pixelRect.Size.Height * micrometerPerPixel.Height);

    /// <summary>
    ///     기준 Image Size좌표계와 Image Size Pixel 간의 좌표 변환 (Pixel -> World.   변환 후 Entity 생성에 사용)
    /// </summary>
    /// <param name="imageSize">기준 Image Size</param>
    /// <param name="pixelRect">변환 하고자 하는 pixelRect</param>
    /// <param name="micrometerPerPixel">Pixel 크기 (단위: micrometer)</param>
    /// <param name="localWorldRect">변환된 해당 Entity 좌표계 기준 rect</param>
    public static void PixelToWorld(DoubleSize imageSize, DoubleRotatedRect pixelRect, DoubleSize micrometerPerPixel, out DoubleRotatedRect localWorldRect)
        => localWorldRect =
            new DoubleRotatedRect(
                new DoublePoint(pixelRect.Center.X * micrometerPerPixel.Width - (imageSize.Width / 2.0) + 0.5,
                pixelRect.Center.Y * micrometerPerPixel.Height - (imageSize.Height / 2.0) + 0.5),
                new DoubleSize(pixelRect.Size.Width * micrometerPerPixel.Width,
                pixelRect.Size.Height * micrometerPerPixel.Height),
                pixelRect.Rotation);

    /// <summary>
    ///     각각의 좌표계를 고려하여 World 좌표계 상의 좌표를 Pixel 좌표로 변환
    /// </summary>
    /// <param name="treeNode">기준 리프 Entity</param>
    /// <param name="worldX">World에서 변환하고자 하는 좌표(X)</param>
    /// <param name="worldY">World에서 변환하고자 하는 좌표(Y)</param>
    /// <param name="micrometerPerPixel">해당 게이지 스크립트의 Pixel 크기. (단위: um)</param>
    /// <param name="pixelX">변환된 Pixel 기준 Target 좌표(X)</param>
    /// <param name="pixelY">변환된 Pixel 기준 Target 좌표(Y)</param>
    public static void WorldToPixel(VisualTreeNode treeNode, double worldX, double worldY, DoubleSize micrometerPerPixel, out double pixelX, out double pixelY)
    {
        // Undoes PixelToWorld step by step in reverse order: add the half-bound, remove the 0.5,
        // then divide by micrometres per pixel. Any change to the 0.5 or half-bound terms must be
        // made in both directions. A zero micrometerPerPixel component gives infinity or NaN here.
        pixelX = (worldX + (treeNode.Bound.Width / 2.0) - 0.5) / micrometerPerPixel.Width;
        pixelY = (worldY + (treeNode.Bound.Height / 2.0) - 0.5) / micrometerPerPixel.Height;
    }

    /// <summary>
    /// (0,0)을 이미지 중앙으로 했을 때 좌측상단을(0,0)으로 하는 좌표계로 변환
    /// </summary>
    /// <param name="sourcePoints">변환할 source 좌표</param>
    /// <param name="imageWidth">이미지 width</param>
    /// <param name="imageHeight">이미지 height</param>
    /// <returns>변환된 좌표 (0,0)을 좌측 상단으로 하는 것</returns>
    public static IEnumerable<Vector2d> OffsetToImageCoordinateSystem(IEnumerable<Vector2d> sourcePoints, double imageWidth, double imageHeight)
    {
        double offsetX = imageWidth / 2.0;
        double offsetY = imageHeight / 2.0;

        // Moves points from a system with its origin at the image centre to one with its origin at
        // the top-left corner, by adding half the image size. For example, (0,0) in a 100x80 image
        // becomes (50,40). The Select is lazy, so it runs only when the result is enumerated.
        return sourcePoints.Select(p => new Vector2d(p.X + offsetX, p.Y + offsetY));
    }

    /// <summary>
    /// (0,0)을 이미지 중앙으로 했을 때 좌측상단을(0,0)으로 하는 좌표계로 변환
    /// </summary>
    /// <param name="sourcePoint">변환할 source 좌표</param>
    /// <param name="imageWidth">이미지 width</param>
    /// <param name="imageHeight">이미지 height</param>
    /// <returns>변환된 좌표 (0,0)을 좌측 상단으로 하는 것</returns>
    public static Vector2d OffsetToImageCoordinateSystem(Vector2d sourcePoint, double imageWidth, double imageHeight)
    {
        double offsetX = imageWidth / 2.0;
        double offsetY = imageHeight / 2.0;

        return new Vector2d(sourcePoint.X + offsetX, sourcePoint.Y + offsetY);
    }

    /// <summary>
    /// 이미지 중앙을 기준(0,0)으로 와지는 좌표계에서 다시 이미지 중앙을 (0,0)으로 되돌리는 기능
    /// </summary>
    /// <param name="sourcePoints">변환할 좌표</param>
    /// <param name="imageWidth">이미지 width</param>
    /// <param name="imageHeight">이미지 height</param>
    /// <returns>중앙을 (0,0)으로 변환된 좌표</returns>
    public static IEnumerable<Vector2d> OffsetToImageCoordinateSystemInverse(IEnumerable<Vector2d> sourcePoints, double imageWidth, double imageHeight)
    {
        double offsetX = imageWidth / 2.0;
        double offsetY = imageHeight / 2.0;

        // Subtracts half the image size, which undoes OffsetToImageCoordinateSystem.
        return sourcePoints.Select(p => new Vector2d(p.X - offsetX, p.Y - offsetY));
    }

    /// <summary>
    /// Each field is rounded on its own with Math.Round, which rounds halves to the nearest even
    /// number. For example, 2.5 becomes 2 and 3.5 becomes 4. Width and height are not derived from
    /// the rounded edges.
    /// </summary>
    public static Rectangle DoubleRectToRect(DoubleRect doubleRect)
        => new Rectangle((int)Math.Round(doubleRect.X), (int)Math.Round(doubleRect.Y), (int)Math.Round(doubleRect.Width), (int)Math.Round(doubleRect.Height));

    /// <summary>
    /// Compares the exact type, so only PolylineShape itself counts as not filled. A subclass of
    /// PolylineShape would count as filled.
    /// </summary>
    public static bool IsFilledShape(Shape shape)
        => (shape.GetType() == typeof(PolylineShape)) == false;

    /// <summary>
    /// Takes the centre and angle from the node's global position and rotation, but the size from
    /// its Bound.
    /// </summary>
    public static DoubleRotatedRect GetRotatedRect(VisualTreeNode node)
        => new(new DoublePoint(node.GlobalPositionX, node.GlobalPositionY),
            new DoubleSize(node.Bound.Width, node.Bound.Height),
            node.GlobalRotation);
}
