/*
 * Counts, on the device, how often each predicted class meets each true class across batches, then
 * derives per-class intersection-over-union and overall accuracy. Reset must run first to size and
 * zero the matrix; until then Update does nothing and Compute returns an empty list and zero.
 */
using TorchSharp;
using static TorchSharp.torch;

namespace SolviTra.Core.NN.Nets.Common
{
    public class ConfusionMatrix
    {
        private int _class_count = 0;
        private Tensor _tensor;


        public void Reset(Device device, int class_count)
        {
            _class_count = class_count;
            _tensor = torch.zeros([class_count, class_count], float32).to(device);
        }

        public void Update(Tensor preds, Tensor labels)
        {
            if (_tensor is not null)
            {
                using (no_grad())
                {
                    // Packs each pair into one flat index with row = prediction and column =
                    // label; with 3 classes, pred 2 and label 1 give 7, which bincount tallies and
                    // reshape places at [2, 1].
                    var index = _class_count * preds + labels;
                    _tensor += bincount(index, null, (long)Math.Pow(_class_count, 2)).reshape(_class_count, _class_count);
                }
            }
        }

        public void Compute(out float acc_global, out List<float> ious)
        {
            ious = new List<float>();
            acc_global = 0;

            if (_tensor is not null)
            {
                for (var i = 0; i < _class_count; i++)
                {
                    var tp = _tensor[i, i].item<float>();
                    var fp = _tensor[i].sum().item<float>() - tp;
                    var fn = _tensor.select(1, i).sum().item<float>() - tp;
                    // A class neither predicted nor present gives 0/0, so its IoU is NaN.
                    var iou = tp / (tp + fp + fn);
                    ious.Add(iou);
                }
                var accuracy = diag(_tensor, 0).sum() / _tensor.sum();
                acc_global = accuracy.item<float>() * 100;
            }
        }
    }
}
