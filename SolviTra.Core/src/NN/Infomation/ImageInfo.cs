/*
 * Holds one image's path, train group and labels, and finds a probability-map image saved next to
 * the source. LabelInfoMapUpdate fills the shared LabelInfoMap from this image's labels, and
 * Update changes classes only through that map, so the map must be rebuilt for this image before
 * Update is called.
 */
using SolviTra.Core.NN.Structure.VisualTreeStructures;
using Emgu.CV;
using Emgu.CV.CvEnum;
using Newtonsoft.Json;

namespace SolviTra.Core.NN.Infomation
{
    public class ImageInfo
    {
        [JsonProperty] public string FullPath { get; set; } = string.Empty;
        public string FileName => Path.GetFileName(FullPath);
        [JsonProperty] public string TrainGroup { get; set; } = string.Empty;
        [JsonProperty] public List<LabelInfo> LabelInfos { get; set; } = [];
        /// <summary>
        /// Static and shared by all images; filled only by LabelInfoMapUpdate for one image at a
        /// time.
        /// </summary>
        public static Dictionary<LabelNode, LabelInfo> LabelInfoMap { get; private set; } = [];
        [JsonProperty] public bool LabelUpdated { get; set; } = false;
        public string Detected { get; set; } = string.Empty;
        public string AiLabelPredict { get; set; } = string.Empty;

        public string LastTestedLabelFileFullPath { get; set; } = string.Empty; // Test에서 불러온 TestResult가 담김

        /// <summary>
        /// Node lookups go through the shared map, so nodes from another image, or class -1 labels,
        /// are silently skipped.
        /// </summary>
        public void Update(List<LabelNode> labelNodes, int newClass)
        {
            foreach (var labelNode in labelNodes)
            {
                if (LabelInfoMap.ContainsKey(labelNode))
                {
                    LabelInfoMap[labelNode].Class = newClass;
                }
            }
        }
        public bool LabeldImageLoad(out Mat testedLabelImage)
        {
            // On a false return the caller still gets an empty Mat, never null.
            testedLabelImage = new Mat();
            var name = Path.GetFileNameWithoutExtension(FullPath);
            var fileName = Path.GetFileName(FullPath);
            // Example: "a.bmp" gives "a_tested(ProbabilityMap).png" in the same folder.
            var labeledFileName = name + "_tested(ProbabilityMap).png";
            // The replace swaps every occurrence of the file name in the path, including any in a
            // directory name.
            var probMapPath = FullPath.Replace(fileName, labeledFileName);
            if (File.Exists(probMapPath))
            {
                // The path is recorded only when the file exists, so a miss keeps the previous
                // value.
                LastTestedLabelFileFullPath = probMapPath;
                // Loaded as a single-channel grayscale image.
                testedLabelImage = new Mat(LastTestedLabelFileFullPath, ImreadModes.Grayscale);
                return true;
            }
            else
            {
                return false;
            }
        }
        public void LabelInfoMapUpdate()
        {
            LabelInfoMap.Clear();
            foreach (var labelInfo in LabelInfos)
            {
                // Class -1 labels stay out of the map, so Update and label removal never touch
                // them.
                if (labelInfo.Class == -1) continue;
                // The indexer is used instead of Add, so a later label with the same node replaces
                // an earlier one rather than throwing.
                LabelInfoMap[labelInfo.LabelNode] = labelInfo;
            }
        }
    }
    public class LabelInfoList
    {
        public IReadOnlyCollection<LabelInfo> ReadOnlyInfos => LabelInfos.AsReadOnly();
        private List<LabelInfo> LabelInfos { get; set; } = [];
        public Dictionary<string, LabelInfo> LabelInfosMap { get; private set; } = [];
        public static Dictionary<int, int> LabelInfoCountMap { get; private set; } = [];
        public void LabelInfoMapUpdate()
        {
        }
    }
}
