/*
 * Holds the regions of interest, of which only the first is used. Roi, the divided sizes and
 * AddLabel all go through FirstRoiInfo. When the list is empty, FirstRoiInfo adds a white "Roi1"
 * entry and raises Added.
 */
using System.Drawing;
using System.Linq;
using SolviTra.Core.NN.Structure.VisualTreeStructures;

namespace SolviTra.Core.NN.Infomation
{
    public class RoiInfoList
    {
        public delegate void InitializedEventHandler();
        public event InitializedEventHandler? Initialized;
        public delegate void AddedEventHandler();
        public event AddedEventHandler? Added;
        public IReadOnlyCollection<RoiInfo> ReadOnlyInfos => RoiInfos.AsReadOnly();
        public int Count => RoiInfos.Count;
        private List<RoiInfo> RoiInfos { get; set; } = [];
        private float _divideFactor = 1;
        public Rectangle Roi => FirstRoiInfo().LabelNode.GlobalBound.ToRectangle();
        /// <summary>
        /// The cast truncates toward zero. For example, a width of 1000 with a factor of 3 gives
        /// 333.
        /// </summary>
        public int DividedWidth => (int)(Roi.Width / _divideFactor);
        public int DividedHeight => (int)(Roi.Height / _divideFactor);
        public void Init(List<RoiInfo> roiInfos, float divideFactor)
        {
            // The caller's list is stored as is, and the factor stays until the next Init.
            RoiInfos = roiInfos;
            _divideFactor = divideFactor;
            Initialized?.Invoke();
        }
        public void Add(RoiInfo roiInfo)
        {
            RoiInfos.Add(roiInfo);
            Added?.Invoke();
        }
        public void AddLabel(LabelNode labelNode)
        {
            FirstRoiInfo().LabelNode = labelNode;
        }

        public RoiInfo FirstRoiInfo()
        {
            var info = RoiInfos.FirstOrDefault();
            if (info == null)
            {
                Add(new RoiInfo()
                { Name = "Roi1", Color = ColorTranslator.FromHtml("#FFFFFF"), });
            }

            return RoiInfos.First();
        }
    }
}
