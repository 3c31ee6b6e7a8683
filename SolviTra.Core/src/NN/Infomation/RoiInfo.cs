/*
 * Describes one region of interest: its display color, its name and the label node whose bound
 * gives the region.
 */
using System.Drawing;
using SolviTra.Core.NN.Structure.VisualTreeStructures;
using Newtonsoft.Json;

namespace SolviTra.Core.NN.Infomation
{
    public class RoiInfo
    {
        [JsonProperty] public Color Color { get => color; set => color = value; }
        private Color color;
        [JsonProperty] public string Name { get; set; } = string.Empty;

        [JsonProperty] public LabelNode LabelNode { get; set; } = new();
    }
}
