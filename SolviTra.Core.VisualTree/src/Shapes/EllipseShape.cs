/*
 * Keeps an ellipse's width and height and derives from them the four corner points of its bounding
 * rectangle. The corners are centered on the origin and stored in the base Points list, so every
 * size change also replaces those points.
 */
using Newtonsoft.Json;
using System.Runtime.InteropServices;
using SolviTra.Core.Infrastructure;
using SolviTra.Core.Infrastructure.Logging;
using SolviTra.Core.Infrastructure.Spatials;

namespace SolviTra.Core.VisualTree.Shapes
{
    /// <summary>
    /// 이 타입은 4개의 vertex를 가지며 rectangle 형상과 유지해야 한다.
    /// </summary>
    public class EllipseShape : Shape, IDeepCopyable<Shape>
    {
        private Vector2d _size = new();

        public EllipseShape() { }

        /// <summary>
        /// A fresh vector is built so the copy does not share the source's size object.
        /// </summary>
        public EllipseShape(EllipseShape source) => Size = new Vector2d(source.Size.X, source.Size.Y);

        public EllipseShape(double width, double height) => Size = new Vector2d(width, height);

        [JsonProperty]
        public Vector2d Size
        {
            get => _size;
            private set
            {
                // An equal value leaves the existing corner points untouched.
                if (_size == value) return;
                else _size = value;
                // Each size change rebuilds the corners from plus and minus half the width and
                // height; a size of 4 by 2 gives (-2,-1), (2,-1), (2,1), (-2,1).
                List<Vector2d> points = new(4);
                // SetCount gives the list four slots so the span can write them directly.
                CollectionsMarshal.SetCount(points, 4);
                Span<Vector2d> span = CollectionsMarshal.AsSpan(points);
                int i = 0;
                span[i++] = new Vector2d(-Size.X / 2, -Size.Y / 2); // LEFT TOP
                span[i++] = new Vector2d(Size.X / 2, -Size.Y / 2); // RIGHT TOP
                span[i++] = new Vector2d(Size.X / 2, Size.Y / 2); // RIGHT BOTTOM
                span[i++] = new Vector2d(-Size.X / 2, Size.Y / 2); // LEFT BOTTOM
                Points = points;
            }
        }

        internal override void Scale(Vector2d scale)
        {
            // Zero or negative factors are ignored entirely, so neither the base scaling nor the
            // size change runs.
            if (scale.X <= 0 || scale.Y <= 0) return;
            base.Scale(scale);
            Size.X *= scale.X;
            Size.Y *= scale.Y;
        }

        public override bool IsSameShape(Shape target)
        {
            // Both dimensions must match exactly, with no tolerance, and a non-ellipse never
            // matches.
            if (target is not EllipseShape shape) return false;
            else return Size.X == shape.Size.X && Size.Y == shape.Size.Y;
        }

        #region IDeepCopyable 구현
        public override Shape DeepCopy() => new EllipseShape(this);

        public override bool DeepCopyFrom(Shape source)
        {
            if (source is not EllipseShape shape)
            {
                LogHelper.Error($"{nameof(EllipseShape)} 타입이 아닌 {nameof(Shape)} 에서 {GetType().Name} 타입으로 복사할 수 없음.");
                return false;
            }

            // Assigning a new vector goes through the setter, which rebuilds the corners and keeps
            // this shape from sharing the source's size object.
            Size = new Vector2d(shape.Size.X, shape.Size.Y);
            return true;
        }
        #endregion
    }
}
