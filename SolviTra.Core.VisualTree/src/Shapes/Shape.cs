using Newtonsoft.Json;
using SolviTra.Core.Infrastructure.Logging;
using SolviTra.Core.Infrastructure;
using SolviTra.Core.Infrastructure.Spatials;
using System.Collections.Generic;
using System.Collections.ObjectModel;

namespace SolviTra.Core.VisualTree.Shapes
{
    /// <summary>
    /// Shape 의 모든 클래스의 최상위 클래스. 직접 사용 x
    /// Point set을 설정한 가상 도형을 생성한다.
    /// <para>
    /// 이 클래스를 상속받은 클래스는, 도형 생성자의 input이 포인트 셋이 아닌 원본 객체로 수정해야 한다.
    /// </para>
    /// </summary>
    public abstract class Shape : IShape, IDeepCopyable<Shape>
    {

        #region Properties
        /// <summary>
        /// 모양의 center를 기준으로 도형을 형성할 수 있도록, local 좌표계를 기준으로 고려한다.
        /// 보유중인 포인트 셋 수정 시 외부에서는 Getter를 통해서만 접근하도록 한다.
        /// </summary>
        [JsonProperty(Order = -2)]
        protected List<Vector2d> Points
        {
            get => _points;
            set
            {
                // Assigning the same list instance is skipped, so the bound is not flagged stale.
                // Changing items inside the existing list does not pass through this setter.
                if (_points == value)
                {
                    return;
                }

                _points = value;
                BoundOutdated = true;
            }
        }

        public DoubleRect Bound
        {
            get
            {
                // The bound is recomputed lazily from the points only when flagged stale, and the
                // result is cached until the next change.
                if (BoundOutdated)
                {
                    // With no points the loop never runs and the bound keeps these sentinel
                    // values. The width and height then become double.MinValue minus
                    // double.MaxValue, which is a large negative number.
                    double minX = double.MaxValue;
                    double minY = double.MaxValue;
                    double maxX = double.MinValue;
                    double maxY = double.MinValue;
                    foreach (var point in Points)
                    {
                        if (point.X < minX)
                            minX = point.X;

                        if (point.Y < minY)
                            minY = point.Y;

                        if (point.X > maxX)
                            maxX = point.X;

                        if (point.Y > maxY)
                            maxY = point.Y;
                    }

                    BoundOutdated = false;
                    // The bound is the axis-aligned box of the local points. For the points
                    // (-2,-1) and (2,1) it is (-2, -1, 4, 2).
                    _bound = new DoubleRect(minX, minY, maxX - minX, maxY - minY);
                }

                return _bound;
            }
        }

        public ReadOnlyCollection<Vector2d> ReadOnlyPoints
        {
            get => Points.AsReadOnly();
        }
        #endregion Properties

        #region Fields
        private List<Vector2d> _points = new();
        private DoubleRect _bound = new(0, 0, 0, 0);

        public bool BoundOutdated { get; private set; } = true;
        #endregion Fields

        protected Shape()
        {

        }

        internal virtual void Scale(Vector2d scale)
        {
            // A zero or negative factor on either axis is ignored, so the points are never
            // mirrored or collapsed.
            if (scale.X <= 0 || scale.Y <= 0)
            {
                return;
            }

            // 자기 자신의 Point 정보 갱신
            for (int i = 0; i < Points.Count; ++i)
            {
                Points[i].X *= scale.X;
                Points[i].Y *= scale.Y;
            }

            // Bound 정보 갱신
            BoundOutdated = true;
        }

        public abstract bool IsSameShape(Shape shape);

        public abstract Shape DeepCopy();

        public abstract bool DeepCopyFrom(Shape source);
    }
}
