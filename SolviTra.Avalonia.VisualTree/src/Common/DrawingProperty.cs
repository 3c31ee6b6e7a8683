using Emgu.CV;
using Color = System.Drawing.Color;

namespace SolviTra.Avalonia.VisualTree.Common
{
    /// <summary>
    /// How a node's <see cref="DrawingProperty.Image"/> is laid into the node's rectangle.
    /// </summary>
    public enum ImageDrawingMode
    {
        /// <summary>The image is stretched over the node's bound.</summary>
        Normal,
        /// <summary>The image keeps its pixel size, centred on the node and cut to the node's bound.</summary>
        CenterCrop,
        /// <summary>The image is stretched over the node's bound with its colours inverted.</summary>
        Invert
    }

    /// <summary>
    /// Drawing style of one node: fill and line colour, line thickness in view pixels, and an
    /// optional image drawn inside the node's shape.
    /// </summary>
    public class DrawingProperty
    {
        public Color FillColor { get; set; } = Color.Transparent;
        public Color LineColor { get; set; } = Color.White;
        public double LineThickness { get; set; } = 1;
        public Mat? Image { get; set; }
        public ImageDrawingMode ImageDrawingMode { get; set; } = ImageDrawingMode.Normal;
    }
}
