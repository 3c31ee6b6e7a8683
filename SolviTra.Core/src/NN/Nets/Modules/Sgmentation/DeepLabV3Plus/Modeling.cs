/*
 * Assembles a complete DeepLabV3+ segmentation network from a ResNet backbone, an
 * IntermediateLayerGetter and the DeepLabV3Plus head, joined in a SimpleSegmentationModel that
 * forward delegates to. The getter is given a map from two backbone layer names to the keys that
 * DeepLabV3Plus.Forward reads. output_stride chooses which backbone stages trade stride for
 * dilation, along with the matching ASPP rates.
 */
using System;
using System.Collections.Generic;
using TorchSharp;
using SolviTra.Core.NN.Nets.Models;
using SolviTra.Core.TorchSharp.Module;
using SolviTra.Core.VisualTree;
using static TorchSharp.torch;
using static TorchSharp.torch.nn;

namespace SolviTra.Core.NN.Nets.Modules.Sgmentation.DeepLabV3Plus
{
    public class Modeling : ModuleTensor
    {
        public Modeling(string name, long input_width, long input_height, long input_channel, string backboneName, int num_classes, int output_stride, Device device = default) : base(name, input_width, input_height, input_channel, num_classes, device)
        {
            List<bool> replaceStideWithDilation; List<int> aspp;

            // Exactly 8 dilates the last two stages and uses rates 12, 24 and 36. Any other value,
            // such as 16, dilates only the last stage and uses 6, 12 and 18.
            if (output_stride == 8)
            {
                replaceStideWithDilation = [false, true, true];
                aspp = [12, 24, 36];
            }
            else
            {
                replaceStideWithDilation = [false, false, true];
                aspp = [6, 12, 18];
            }

            var backbone = new ResNet(ResNet.LayerType.R050, input_width, input_height, input_channel, num_classes,
                groups: 1, width_per_group: 64, device: device,
                replace_stride_with_dilation: (replaceStideWithDilation[0], replaceStideWithDilation[1], replaceStideWithDilation[2]));

            // These must equal the channel counts of the backbone layers mapped to "out" and
            // "low_level", since DeepLabV3Plus sizes its ASPP and projection convolutions from
            // them.
            var inplanes = 2048;
            var low_level_planes = 256;
            var return_layers = new Dictionary<string, string>() { { "_layer4", "out" }, { "_layer1", "low_level" } };

            _classifier = new DeepLabV3Plus(name, input_width, input_height, inplanes, low_level_planes, aspp, num_classes, device);

            _model = new SimpleSegmentationModel(name, new IntermediateLayerGetter(name, backbone, return_layers),
                                                                    _classifier, input_width, input_height, input_channel, num_classes, device);
            RegisterComponents();
            if (device != null && device.type == DeviceType.CUDA)
            {
                this.to(device);
            }
        }

        public override Tensor forward(Tensor input)
        {
            return _model is not null ? _model.forward(input) : throw new ArgumentNullException("_model is null");
        }
    }
}
