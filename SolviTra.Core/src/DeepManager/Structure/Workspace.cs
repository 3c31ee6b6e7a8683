/*
 * Project settings extended with backup thresholds and a segmentation augmentor, all serialized as
 * JSON properties.
 */
using Newtonsoft.Json;
using SolviTra.Core.DeepManager.Core.Infomation;
using SolviTra.Core.NN.Trainer;

namespace DeepManager.Structure
{
    public class Workspace : ProjectInfo
    {
        [JsonProperty]
        public double BackupIouThreshold { get; set; } = 0.8;

        [JsonProperty]
        public double BackupValidationSampleRate { get; set; } = 1.0;

        public Workspace()
        {
            // 증강 설정 초기화
            Augmentation = new SegmentationAugmentor();
        }

        [JsonProperty]
        public SegmentationAugmentor Augmentation { get; set; }

        private bool disposedValue = false;

        protected override void Dispose(bool disposing)
        {
            if (!disposedValue)
            {
                if (disposing)
                {
                   
                }

                disposedValue = true;

                // Base disposal runs inside the guard, so repeated Dispose calls reach ProjectInfo
                // only once.
                base.Dispose(disposing);
            }
        }
    }

}
