/*
 * Marks a polyline as a polygon and limits comparison and copying to polygon sources, reusing the
 * point handling of PolylineShape.
 */
using SolviTra.Core.Infrastructure;
using SolviTra.Core.Infrastructure.Logging;
using SolviTra.Core.Infrastructure.Spatials;

namespace SolviTra.Core.VisualTree.Shapes
{
    public class PolygonShape : PolylineShape, IDeepCopyable<Shape>
    {
        /// <summary>
        /// Vertices are compared in order with exact equality, so the same polygon started at
        /// another vertex counts as different.
        /// </summary>
        public override bool IsSameShape(Shape other)
        {
            if (other is not PolygonShape shape) return false;
            else if (this.Points.Count != shape.Points.Count) return false;
            else
            {
                for (var i = 0; i < this.Points.Count; i++) if (shape.Points[i] != this.Points[i]) return false;
                return true;
            }
        }

        public override Shape DeepCopy()
        {
            PolygonShape newShape = new();
            // SetPoints recenters the points on their bounding-box center, and that center is not
            // needed here.
            newShape.SetPoints(Points, out _);
            return newShape;
        }

        public override bool DeepCopyFrom(Shape source)
        {
            if (source is not PolygonShape shape)
            {
                LogHelper.Error($"{GetType().Name} 타입이 아닌 {nameof(Shape)} 에서 {GetType().Name} 타입으로 복사할 수 없음.");
                return false;
            }
            else
            {
                this.SetPoints(shape.Points, out _);
                return true;
            }
        }
    }
}
