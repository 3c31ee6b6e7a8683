/*
 * Implements a DeepLabV3+ style decoder head over two backbone feature maps. Forward projects the
 * "low_level" map to 48 channels and runs the "out" map through ASPP, which concatenates five
 * parallel 256-channel branches and fuses them back to 256 channels. It resizes that result to the
 * low-level map's height and width, concatenates the two along channels and scores every pixel per
 * class. The nested ASPPConv and ASPPPooling types are ASPP branches, and InitWeight sets the
 * starting weights of every registered layer.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using TorchSharp;
using TorchSharp.Modules;
using SolviTra.Core.NN.Helpers.TorchSharpHelpers;
using static TorchSharp.torch;
using static TorchSharp.torch.nn;

namespace SolviTra.Core.NN.Nets.Modules.Sgmentation.DeepLabV3Plus
{
    public class DeepLabV3Plus : nn.Module<Tensor, Tensor>
    {
        private readonly nn.Module<Tensor, Tensor> _aspp;
        private readonly Sequential _project = nn.Sequential();
        private readonly Sequential _classifier = nn.Sequential();

        public DeepLabV3Plus(
            string caller,
            long input_width,
            long input_height,
            long input_channel,
            long low_level_channels,
            IList<int> aspp_dilate = null,
            long num_classes = 1000,
            Device device = default) : base(caller)
        {
            // ASPP reads the first three entries as dilation rates, so a supplied list needs at
            // least three. Fewer makes that indexing fail, and extra entries are ignored.
            if (aspp_dilate == null)
                aspp_dilate = [12, 24, 36];

            _project = nn.Sequential(
                nn.Conv2d(low_level_channels, 48, 1, 1, 0, 1, PaddingModes.Zeros, 1, false),
                nn.BatchNorm2d(48, 1e-5, 0.1, true, true),
                nn.ReLU(true));

            _aspp = new ASPP(caller, input_channel, aspp_dilate, device);

            // The 304 input channels are the 48 projected low-level channels plus the 256 ASPP
            // channels concatenated in Forward. The padded 3×3 convolution keeps height and width,
            // and the last 1×1 convolution emits one score map per class.
            _classifier = nn.Sequential(
                nn.Conv2d(304, 256, 3, 1, 1, 1, PaddingModes.Zeros, 1, false),
                nn.BatchNorm2d(256, 1e-5, 0.1, true, true),
                nn.ReLU(true),
                nn.Conv2d(256, num_classes, 1, 1, 0, 1, PaddingModes.Zeros, 1, true));

            RegisterComponents();
            // Runs after RegisterComponents so named_modules finds every nested layer, including
            // those inside ASPP, and before the device move so weights are initialized first.
            InitWeight();
            if (device != null && device.type == DeviceType.CUDA)
            {
                this.to(device);
            }
        }

        public void InitWeight()
        {
            foreach (var (_, module) in this.named_modules())
            {
                if (module is Conv2d conv)
                {
                    // Kaiming normal in fan-out mode with the leaky-ReLU gain is applied to every
                    // Conv2d; batch norms start with unit scale and zero shift.
                    init.kaiming_normal_(conv.weight, mode: init.FanInOut.FanOut, nonlinearity: init.NonlinearityType.LeakyReLU);
                    if (conv.bias is not null)
                    {
                        init.zeros_(conv.bias);
                    }
                }
                else if (module is BatchNorm2d batchNorm2D)
                {
                    init.ones_(batchNorm2D.weight);
                    init.zeros_(batchNorm2D.bias);
                }
            }
        }

        public Tensor Forward(Dictionary<string, Tensor> input)
        {
            var low_level = _project.forward(input["low_level"]);
            var output = _aspp.forward(input["out"]);
            // The sizes are dimensions 2 and 3 of the NCHW low-level map. For example, a 32×32
            // ASPP output is upsampled to 128×128 when the low-level map is 128×128.
            output = functional.interpolate(output, [low_level.shape[2], low_level.shape[3]], mode: InterpolationMode.Bilinear, align_corners: false);
            return _classifier.forward(cat([low_level, output], 1));
        }

        public override Tensor forward(Tensor input) => throw new NotSupportedException("Use Forward with the 'out' and 'low_level' feature maps.");

        public class ASPP : nn.Module<Tensor, Tensor>
        {
            private readonly ModuleList<Sequential> _modules;
            private readonly Sequential _project;

            public ASPP(string caller, long in_channels, IList<int> aspp_dilate, Device device = default) : base(caller)
            {
                _modules = new ModuleList<Sequential>([]);
                _project = nn.Sequential();

                // Every branch emits this many channels, so the five concatenated branches give 5
                // × 256 = 1280 channels into _project.
                long out_channels = 256;

                _modules.append(nn.Sequential(
                    nn.Conv2d(in_channels, out_channels, 1, 1, 0, 1, PaddingModes.Zeros, 1, false),
                    nn.BatchNorm2d(out_channels, 1e-5, 0.1, true, true),
                    nn.ReLU(true)));

                int rate1 = aspp_dilate[0];
                int rate2 = aspp_dilate[1];
                int rate3 = aspp_dilate[2];
                // Padding equal to the dilation keeps a 3×3 convolution's height and width at
                // stride 1, which the channel concatenation in forward requires.
                _modules.append(new ASPPConv($"{caller}_conv1", in_channels, out_channels, rate1));
                _modules.append(new ASPPConv($"{caller}_conv2", in_channels, out_channels, rate2));
                _modules.append(new ASPPConv($"{caller}_conv3", in_channels, out_channels, rate3));
                _modules.append(new ASPPPooling($"{caller}_adpool", in_channels, out_channels, device));


                // Fuses the branches back to 256 channels. The final Dropout2d zeroes whole
                // channels only in training mode.
                _project = nn.Sequential(
                    nn.Conv2d(5 * out_channels, out_channels, 1, 1, 0, 1, PaddingModes.Zeros, 1, false),
                    nn.BatchNorm2d(out_channels, 1e-5, 0.1, true, true),
                    nn.ReLU(true),
                    nn.Dropout2d(0.1));

                RegisterComponents();
                if (device != null && device.type == DeviceType.CUDA)
                {
                    this.to(device);
                }
            }

            public override Tensor forward(Tensor input)
            {
                List<Tensor> outputs = new();
                foreach (var module in _modules)
                {
                    outputs.Add(module.forward(input));
                }
                // Concatenation follows append order: the 1×1 branch, then the three dilated
                // branches, then pooling.
                var output = cat(outputs.ToArray(), 1);

                return _project.forward(output);
            }
        }
        public class ASPPConv : Sequential
        {
            public ASPPConv(string caller, long in_channels, long out_channels, int dilation) : base(
            ($"{caller}_conv", nn.Conv2d(in_channels, out_channels, 3, 1, dilation, dilation, PaddingModes.Zeros, 1, false)),
            ($"{caller}_bn", nn.BatchNorm2d(out_channels, 1e-5, 0.1, true, true)),
            ($"{caller}_relu", nn.ReLU(true)))
            {

            }
        }

        public class ASPPPooling : Sequential
        {
            private readonly Sequential _module = nn.Sequential();

            /// <summary>
            /// The layers passed to the base are the registered ones, which forward runs; _module is
            /// an unregistered copy that nothing runs.
            /// </summary>
            public ASPPPooling(string caller, long in_channels, long out_channels, Device device = default) : base(
            ($"{caller}_adAvgPool", nn.AdaptiveAvgPool2d(1)),
            ($"{caller}_conv", nn.Conv2d(in_channels, out_channels, 1, 1, 0, 1, PaddingModes.Zeros, 1, false)),
            ($"{caller}_bn", nn.BatchNorm2d(out_channels, 1e-5, 0.1, true, true)),
            ($"{caller}_relu", nn.ReLU(true)))
            {
                _module = nn.Sequential(
                    ($"{caller}_adAvgPool", nn.AdaptiveAvgPool2d(1)),
                    ($"{caller}_conv", nn.Conv2d(in_channels, out_channels, 1, 1, 0, 1, PaddingModes.Zeros, 1, false)),
                    ($"{caller}_bn", nn.BatchNorm2d(out_channels, 1e-5, 0.1, true, true)),
                    ($"{caller}_relu", nn.ReLU(true)));

                if (device != null)
                {
                    _module.to(device);
                }
            }

            public override Tensor forward(Tensor tensor)
            {
                // AdaptiveAvgPool2d(1) reduces each channel to one value, so the registered layers
                // yield an N×256×1×1 tensor, which is then upsampled to the input's height and
                // width. In training mode the batch norm sees one value per channel per sample,
                // which LibTorch rejects for a batch of one.
                var output = base.forward(tensor);

                long[] input_shape = [tensor.shape[2], tensor.shape[3]];

                return functional.interpolate(output, input_shape, mode: InterpolationMode.Bilinear, align_corners: false);
            }
        }
    }
}
