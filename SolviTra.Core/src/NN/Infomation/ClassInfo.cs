/*
 * Holds one class's display data: Name and Color carry JsonProperty, while LabelCount, ClassIouAvg
 * and the Correct and Incorrect result texts hold per-class statistics.
 */
using Newtonsoft.Json;

namespace SolviTra.Core.NN.Infomation
{
    public class ClassInfo
    {
        [JsonProperty] public string Name { get; set; } = string.Empty;
        [JsonProperty] public string Color { get; set; } = string.Empty;
        public int LabelCount { get; set; } = 0;
        public float ClassIouAvg { get; set; } = 0.0f;
        public string Correct { get; set; } = string.Empty;
        public string Incorrect { get; set; } = string.Empty;
    }

}
