/*
 * Chains a backbone that returns named intermediate features with a segmentation head, then
 * resizes the head's output to the input image's height and width. Both parts are stored before
 * RegisterComponents, and forward only runs when the backbone is an IntermediateLayerGetter and
 * the head is DeepLabV3Plus; any other pairing throws.
 */
using System;
using TorchSharp;
using SolviTra.Core.NN.Nets.Modules.Sgmentation.DeepLabV3Plus;
using SolviTra.Core.TorchSharp.Module;
using static TorchSharp.torch;

namespace SolviTra.Core.NN.Nets.Modules
{
    public class SimpleSegmentationModel : ModuleTensor
    {
        public SimpleSegmentationModel(string caller, torch.nn.Module<Tensor, Tensor> backbone, torch.nn.Module<Tensor, Tensor> classifier, long input_width, long input_height, long input_channel, int num_classes, torch.Device device =null)
            : base(caller, input_width, input_height, input_channel, num_classes, device)
        {
            _model = backbone;
            _classifier = classifier;
            this.RegisterComponents();

            if (device != null && device.type == DeviceType.CUDA)
                this.to(device);
        }

        public override Tensor forward(Tensor input)
        {
            // Dimensions 2 and 3 of an NCHW batch are height and width, so a 1x3x512x640 input
            // gives a 512 by 640 target for the final bilinear resize.
            var size = new long[] { input.shape[2], input.shape[3] };

            if (_model is IntermediateLayerGetter ilg && _classifier is DeepLabV3Plus deepLab)
            {
                var feature = ilg.Forward(input);                    
                var result = deepLab.Forward(feature);
                result = nn.functional.interpolate(result, size, mode: InterpolationMode.Bilinear, align_corners: false);    
                return result;
            }

            throw new NotImplementedException("backbon, classifer error");
        }

    }
}
