using SolviTra.Core.Infrastructure.Logging;
using SolviTra.Core.Infrastructure;
using SolviTra.Core.Infrastructure.Spatials;
using Newtonsoft.Json;

namespace SolviTra.Core.VisualTree.Shapes
{
    /// <summary>
    /// <see cref="Shape"/> 중 사각형을 표현하는 객체
    /// </summary>
    public class RectShape : Shape, IDeepCopyable<Shape>
    {
        /// <summary>
        /// 도형 크기. 폭과 높이를 설정한다. 설정하는 포인트들의 순서는 다음과 같다.
        /// <para> <c>0 -- 1</c> </para>
        /// <para> <c>| O --> X</c> </para>
        /// <para> <c>3 -- 2</c> </para>
        /// </summary>
        [JsonProperty]
        public Vector2d Size
        {
            get => _size;
            private set
            {
                // Setting an equal size returns early, so the points list is not rebuilt and the
                // cached bound stays valid.
                if (_size == value)
                {
                    return;
                }

                _size = value;
                // Changing the size rebuilds all four corner points around the local origin, so
                // the bound is marked stale through the Points setter. For a size of (4, 2) the
                // corners are (-2,-1), (2,-1), (2,1) and (-2,1).
                Points = new()
                {
                    new(-Size.X / 2, -Size.Y / 2),
                    new(Size.X / 2, -Size.Y / 2),
                    new(Size.X / 2, Size.Y / 2),
                    new(-Size.X / 2, Size.Y / 2),
                };
            }
        }

        private Vector2d _size = new();

        public RectShape() : base()
        {

        }

        /// <summary>
        /// <see cref="RectShape"/> 객체를 복사 생성한다.
        /// <para>
        /// 이 생성자는 <see cref="RectShape"/> 하위 클래스가 사용하기 위한 함수이며,
        /// <see cref="RectShape"/> 클래스 객체를 불러오기 위해선 <see cref="IDeepCopyable{T}.DeepCopy"/> 함수를 사용할 것.
        /// </para>
        /// </summary>
        /// <param name="source"></param>
        public RectShape(RectShape source) : this()
        {
            // The size is copied into a new vector rather than shared, so changing one shape's
            // size cannot alter the other's.
            Size = new(source.Size.X, source.Size.Y);
        }

        public RectShape(double width, double height) : this()
        {
            Size = new Vector2d(width, height);
        }

        public RectShape(DoubleSize size) : this()
        {
            Size = new Vector2d(size.Width, size.Height);
        }

        internal override void Scale(Vector2d scale)
        {
            // A zero or negative factor on either axis is ignored as a whole, leaving both the
            // points and the size unchanged.
            if (scale.X <= 0 || scale.Y <= 0)
            {
                return;
            }

            // The base scales the corner points in place first, and the size is then scaled by the
            // same factors so the two stay consistent.
            base.Scale(scale);

            // 자기 자신의 Point 정보 갱신
            Size.X *= scale.X;
            Size.Y *= scale.Y;
        }

        public override bool IsSameShape(Shape other)
        {
            if (other is not RectShape source)
            {
                return false;
            }

            // Two rectangles count as the same shape only when the widths and heights are exactly
            // equal. Doubles are compared without a tolerance.
            return Size.X == source.Size.X && Size.Y == source.Size.Y;
        }

        public override Shape DeepCopy()
        {
            return new RectShape(this);
        }

        public override bool DeepCopyFrom(Shape source)
        {
            // Copying from any other shape type is refused with a logged error, and the current
            // size is kept.
            if (source is not RectShape shape)
            {
                LogHelper.Error($"RectShape 타입이 아닌 Shape 에서 {GetType().Name} 타입으로 복사할 수 없음.");
                return false;
            }

            Size = new(shape.Size.X, shape.Size.Y);
            return true;
        }
    }
}
