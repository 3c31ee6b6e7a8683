/*
 * Holds one image together with the mask polygons and mask colors drawn on it, and raises an event
 * whenever any of the three is replaced. Assigning a different image clears the polygons, so
 * MaskPolygonsChanged fires before ImageChanged, while the colors are left as they are.
 */
using System.Drawing;
using SolviTra.Core.Image;
using SolviTra.Core.Image.OpenCV;
using SolviTra.Core.Infrastructure;
using SolviTra.Core.Infrastructure.Spatials;

namespace SolviTra.Core.DeepManager.Core.Structure.VisualTreeStructures
{
    public class Label : NamedEntity, IDisposable
    {
        public delegate Label Factory(IImage image);

        private IImage _image = new CVImage();
        private List<List<DoublePoint>> _maskPolygons = new List<List<DoublePoint>>();
        private List<Color> _maskColors = new List<Color>();

        public event ImageChangedEventHandler ImageChanged;
        public event MaskPolygonsChangedEventHandler MaskPolygonsChanged;
        public event MaskColorsChangedEventHandler MaskColorsChanged;

        public delegate void ImageChangedEventHandler(Label sender, IImage image);
        public delegate void MaskPolygonsChangedEventHandler(Label sender, IEnumerable<IEnumerable<DoublePoint>> maskPolygons);
        public delegate void MaskColorsChangedEventHandler(Label sender, IEnumerable<Color> maskPolygons);

        private Label() { }

        public Label(IImage image)
        {
            // The field starts as a new CVImage, so any other image passed here goes through the
            // setter's reset; no handler can be subscribed yet, so the events reach no one.
            Image = image;
        }

        public IImage Image
        {
            get => _image;
            set
            {
                // Reference comparison: assigning the instance already held does nothing and
                // raises no events.
                if (_image == value) return;
                _image = value;

                MaskPolygons = new List<List<DoublePoint>>();

                ImageChanged?.Invoke(this, _image);
            }
        }

        public List<List<DoublePoint>> MaskPolygons
        {
            get => _maskPolygons;
            set
            {
                // Only replacing the list raises the event; adding to or editing the existing list
                // in place notifies no one.
                if (_maskPolygons == value) return;
                _maskPolygons = value;

                MaskPolygonsChanged?.Invoke(this, _maskPolygons);
            }
        }
        public List<Color> MaskColors
        {
            get => _maskColors;
            set
            {
                if (_maskColors == value) return;
                _maskColors = value;

                MaskColorsChanged?.Invoke(this, _maskColors);
            }
        }

        #region IDisposable Support
        private bool disposedValue = false;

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
    }
}
