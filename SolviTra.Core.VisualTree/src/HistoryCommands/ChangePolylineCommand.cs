/*
 * Moves one vertex of a polyline or polygon node by an offset given in global terms, as an
 * undoable step. The offset is turned by minus the node's global rotation into the node's local
 * frame. A new point list is built with only that vertex shifted, and a new shape of exactly the
 * same class receives it through SetPoints. The delta that SetPoints reports is turned by the
 * node's Rotation and added to Position. Backward repeats the same path with the offset
 * subtracted. Nodes whose shape is not a PolylineShape are left alone. Any shape class other than
 * PolylineShape or PolygonShape itself is logged as fatal and throws NotImplementedException.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Serilog;
using SolviTra.Core.Infrastructure.Logging;
using SolviTra.Core.Infrastructure.Spatials;
using SolviTra.Core.VisualTree.Common;
using SolviTra.Core.VisualTree.Shapes;
using SolviTra.Core.Infrastructure.History;

namespace SolviTra.Core.VisualTree.HistoryCommands
{
    public class ChangePolylineCommand : HistoryCommand, IDisposable
    {
        private VisualTreeNode Source { get; }
        /// <summary>
        /// Zero-based index into the shape's point list. It is checked against the current point
        /// count on every run.
        /// </summary>
        private int PointIndex { get; }
        private Vector2d DeltaPosition { get; }

        public ChangePolylineCommand
        (
            VisualTreeNode source,
            int pointIndex,
            Vector2d deltaPosition
        )
        {
            Source = source;
            PointIndex = pointIndex;
            DeltaPosition = deltaPosition;
        }

        protected override void Forward()
        {
            // An index outside the current point count makes the whole command do nothing.
            if (PointIndex < 0 || PointIndex >= Source.Shape.ReadOnlyPoints.Count)
            {
                return;
            }

            // A shape that is not a PolylineShape skips the step silently, even when the index is
            // in range.
            if (Source.Shape is PolylineShape polyLine)
            {
                // GlobalRotation includes the node's own rotation, unlike the position commands
                // that use the parent's. The points live in the node's own frame. For a node
                // turned by r, a global offset of (10, 0) becomes (10, 0) turned by -r.
                var alignMatrix = new TransformMatrix(0, 0, -Source.GlobalRotation);
                var localDelta = alignMatrix.Transform(DeltaPosition);

                // A fresh list is built, so the current shape's points are not changed in place.
                var points = new List<Vector2d>();
                foreach (var point in polyLine.ReadOnlyPoints)
                {
                    // Only the point at PointIndex is offset by the delta; the others keep their
                    // place.
                    points.Add(points.Count == PointIndex ? new(point.X + localDelta.X, point.Y + localDelta.Y) : new(point.X, point.Y));
                }

                PolylineShape newShape;
                // This compares exact classes, so a class derived from PolylineShape or
                // PolygonShape ends in the exception below. The assignment requires PolygonShape
                // to derive from PolylineShape.
                if (Source.Shape.GetType() == typeof(PolylineShape))
                {
                    newShape = new PolylineShape();
                }
                else if (Source.Shape.GetType() == typeof(PolygonShape))
                {
                    newShape = new PolygonShape();
                }
                else
                {
                    LogHelper.Fatal($"{nameof(ChangePolylineCommand)}.{nameof(Forward)}: 미구현 타입({Source.Shape.GetType().Name})");
                    throw new NotImplementedException();
                }

                newShape.SetPoints(points, out var delta);
                // The offset is rotated by the node's own rotation into the parent's frame, where
                // Position lives, so the node's position compensates. This keeps the drawn points
                // where they were placed.
                var unaliginedDelta = new TransformMatrix(0, 0, Source.Rotation).Transform(delta);

                // The shape is replaced before the position moves. Both follow from the same
                // SetPoints call, so they must stay paired.
                Source.Shape = newShape;
                Source.Position += unaliginedDelta;
            }
        }

        protected override void Backward()
        {
            // The check sees the shape that Forward produced. That shape has the same number of
            // points, so an index that passed before passes again.
            if (PointIndex < 0 || PointIndex >= Source.Shape.ReadOnlyPoints.Count)
            {
                return;
            }

            if (Source.Shape is PolylineShape polyLine)
            {
                // The global rotation is read at undo time. The subtracted offset only matches
                // Forward while that rotation is unchanged.
                var alignMatrix = new TransformMatrix(0, 0, -Source.GlobalRotation);
                var localDelta = alignMatrix.Transform(DeltaPosition);

                var points = new List<Vector2d>();
                foreach (var point in polyLine.ReadOnlyPoints)
                {
                    // Undo subtracts the same local delta from the same point. The node's own
                    // recentring step then moves the position back.
                    points.Add(points.Count == PointIndex ? new(point.X - localDelta.X, point.Y - localDelta.Y) : new(point.X, point.Y));
                }

                PolylineShape newShape;
                if (Source.Shape.GetType() == typeof(PolylineShape))
                {
                    newShape = new PolylineShape();
                }
                else if (Source.Shape.GetType() == typeof(PolygonShape))
                {
                    newShape = new PolygonShape();
                }
                else
                {
                    LogHelper.Fatal($"{nameof(ChangePolylineCommand)}.{nameof(Backward)}: 미구현 타입({Source.Shape.GetType().Name})");
                    throw new NotImplementedException();
                }

                // SetPoints runs again on the restored points. Its reported delta is added to
                // Position the same way as in Forward, rather than reversing Forward's adjustment
                // directly.
                newShape.SetPoints(points, out var delta);
                var unaliginedDelta = new TransformMatrix(0, 0, Source.Rotation).Transform(delta);

                Source.Shape = newShape;
                Source.Position += unaliginedDelta;
            }
        }

        private bool disposedValue = false;

        /// <summary>
        /// The command holds no resources of its own; the flag only makes repeated Dispose calls
        /// reach the base class once.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (!disposedValue)
            {
                disposedValue = true;
                base.Dispose(disposing);
            }
        }
    }
}
