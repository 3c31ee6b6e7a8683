using Avalonia;
using SolviTra.Core.Infrastructure.Spatials;
using SolviTra.Core.VisualTree.Common;

namespace SolviTra.Avalonia.VisualTree.Common
{
    /// <summary>
    /// The camera of a canvas: the world point shown at the centre of the view and the zoom
    /// factor (view pixels per world unit). pixel = (world - Center) * Zoom + ViewSize / 2.
    /// </summary>
    public class ViewRect
    {
        private double _zoomFactor = 1;
        private VisualTreeNode? _pendingFitNode;
        private double _pendingFitMargin;

        public double CameraZoomFactorMin { get; set; } = 0.01;
        public double CameraZoomFactorMax { get; set; } = 100;

        public double ZoomFactor
        {
            get => _zoomFactor;
            private set => _zoomFactor = Math.Clamp(value, CameraZoomFactorMin, CameraZoomFactorMax);
        }

        public double CenterX { get; private set; }
        public double CenterY { get; private set; }
        public double ViewWidth { get; private set; }
        public double ViewHeight { get; private set; }

        /// <summary>Raised whenever the camera or the view size changes.</summary>
        public event Action? Changed;

        /// <summary>The world to view-pixel transform.</summary>
        public Matrix WorldToPixel =>
            Matrix.CreateTranslation(-CenterX, -CenterY) * Matrix.CreateScale(ZoomFactor, ZoomFactor) * Matrix.CreateTranslation(ViewWidth / 2, ViewHeight / 2);

        public Vector2d MapPixelToWorld(Point pixel) => MapPixelToWorld(pixel.X, pixel.Y);

        public Vector2d MapPixelToWorld(Vector2d pixel) => MapPixelToWorld(pixel.X, pixel.Y);

        public Vector2d MapPixelToWorld(double pixelX, double pixelY) =>
            new((pixelX - ViewWidth / 2) / ZoomFactor + CenterX, (pixelY - ViewHeight / 2) / ZoomFactor + CenterY);

        public Point MapWorldToPixel(Vector2d world) =>
            new((world.X - CenterX) * ZoomFactor + ViewWidth / 2, (world.Y - CenterY) * ZoomFactor + ViewHeight / 2);

        /// <summary>
        /// Centres the node's global bound and zooms so that it fills the view, less margin view
        /// pixels on each side. Before the view has a size the fit is kept and done once it has one.
        /// </summary>
        public void ZoomFit(VisualTreeNode node, double margin = 0)
        {
            if (ViewWidth <= 0 || ViewHeight <= 0)
            {
                _pendingFitNode = node;
                _pendingFitMargin = margin;
                return;
            }

            _pendingFitNode = null;
            var bound = node.GlobalBound;
            if (bound.Width > 0 && bound.Height > 0)
                ZoomFactor = Math.Min((ViewWidth - 2 * margin) / bound.Width, (ViewHeight - 2 * margin) / bound.Height);
            CenterX = bound.X + bound.Width / 2;
            CenterY = bound.Y + bound.Height / 2;
            Changed?.Invoke();
        }

        /// <summary>Multiplies the zoom by factor, keeping the world point under the pixel in place.</summary>
        public void ZoomAt(Point pixel, double factor)
        {
            var anchor = MapPixelToWorld(pixel);
            ZoomFactor *= factor;
            CenterX = anchor.X - (pixel.X - ViewWidth / 2) / ZoomFactor;
            CenterY = anchor.Y - (pixel.Y - ViewHeight / 2) / ZoomFactor;
            Changed?.Invoke();
        }

        /// <summary>Moves the view content by the given view pixels.</summary>
        public void Pan(double pixelDeltaX, double pixelDeltaY)
        {
            CenterX -= pixelDeltaX / ZoomFactor;
            CenterY -= pixelDeltaY / ZoomFactor;
            Changed?.Invoke();
        }

        internal void SetViewSize(double width, double height)
        {
            ViewWidth = width;
            ViewHeight = height;
            if (_pendingFitNode is not null)
                ZoomFit(_pendingFitNode, _pendingFitMargin);
            else
                Changed?.Invoke();
        }
    }
}
