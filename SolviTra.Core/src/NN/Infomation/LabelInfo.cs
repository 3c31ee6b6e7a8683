/*
 * Pairs one drawn label node with the class id it belongs to, where -1 is the "-" class, and
 * tracks whether the label is shown.
 */
using SolviTra.Core.NN.Structure.VisualTreeStructures;
using Newtonsoft.Json;

namespace SolviTra.Core.NN.Infomation
{
    public class LabelInfo
    {
        public delegate void ViewChangedEventHandler(LabelInfo sender);
        public event ViewChangedEventHandler? ViewChanged;
        public bool View
        {
            get => _view;
            set
            {
                // ViewChanged fires only when the value actually changes.
                if (_view == value) return;
                else
                {
                    _view = value;
                    ViewChanged?.Invoke(this);
                }
            }
        }
        private bool _view = false;
        [JsonProperty] public int Class { get; set; } = 0;
        [JsonProperty] public LabelNode LabelNode { get; set; } = new();
    }
}
