/*
 * Inspection object with two JSON-persisted flags, one marking a standard sample and one excluding
 * it from augmentation. Each flag raises its own parameterless event only when its value actually
 * changes.
 */
using Emgu.CV;
using MathNet.Numerics;
using Newtonsoft.Json;
using SolviTra.Core.Image;
using SolviTra.Core.Infrastructure.Logging;
using SolviTra.Core.Infrastructure.Spatials;
using SolviTra.Core.NN.Trainer;

namespace DeepManager.Structure
{
    public class LabelWorld : InspObject, INonAugmentable
    {
        [JsonProperty]
        public bool IsStandard
        {
            get { return _isStandard; }
            set
            {
                // Setting the current value returns before the event, so handlers run once per
                // real change.
                if (_isStandard == value) return;
                _isStandard = value;

                IsStandardChanged?.Invoke();

            }
        }
        private bool _isStandard = false;


        [JsonProperty]
        public bool IsNonAugmentation
        {
            get { return _isNonAugmentation; }
            set
            {
                if (_isNonAugmentation == value) return;

                _isNonAugmentation = value;

                IsNonAugmentationChanged?.Invoke();

            }
        }

        public delegate void IsNonAugmentationChangedEventHandler();
        public event IsNonAugmentationChangedEventHandler IsNonAugmentationChanged;


        private bool _isNonAugmentation = false;

        /// <summary>
        /// Raised after _isStandard has been updated, so handlers that read IsStandard see the new
        /// value.
        /// </summary>
        public delegate void IsStandardChangedEventHandler();
        public event IsStandardChangedEventHandler IsStandardChanged;
                                                     
    }
}
