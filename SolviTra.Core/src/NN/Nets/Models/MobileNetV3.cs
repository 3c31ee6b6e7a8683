/*
 * Builds a MobileNet v3 classifier from a table of block settings. The constructor chains a
 * stride-2 stem, one InvertedResidual per setting row, a 1x1 widening conv, pooling and flattening
 * into _features, then a two-linear _head. Weights are initialised only after RegisterComponents,
 * and the model then moves to any non-CPU device. forward runs _features and then _head.
 */
using TorchSharp;
using TorchSharp.Modules;
using static TorchSharp.torch;
using static TorchSharp.torch.nn;
using SolviTra.Core.Infrastructure.Helpers;
using SolviTra.Core.TorchSharp.Module;

namespace SolviTra.Core.NN.Nets.Models
{
    /// <summary>
    /// MobileNet v3 classifier for any input channel count: a stride-2 Hardswish stem, inverted
    /// residual blocks with optional squeeze-excitation, a 1x1 widening conv, global average
    /// pooling and a two-layer head. The output has shape [N, num_classes].
    /// </summary>
    public class MobileNetV3 : ModuleTensor
    {
        public enum NetType
        {
            Large,
        }

        private readonly Module<Tensor, Tensor> _features;
        private readonly Module<Tensor, Tensor> _head;

        /// <summary>
        /// Each setting row holds input channels, kernel, expanded channels, output channels, use
        /// of squeeze-excitation, use of Hardswish (ReLU otherwise) and stride. Null settings and
        /// last channel take the values of netType.
        /// </summary>
        public MobileNetV3(string name, long input_width, long input_height, long input_channel, long num_classes = 1000,
            NetType netType = NetType.Large,
            (long inp, long kernel, long exp, long oup, bool se, bool hs, long stride)[]? inverted_residual_setting = null,
            long? last_channel = null, double dropOut = 0.2, Device? device = null)
            : base(name, input_width, input_height, input_channel, num_classes, device)
        {
            // Each row's inp must equal the previous row's oup, because blocks are chained without
            // any adapter. With the stem, the default rows downsample five times in all, so a
            // 224-pixel side becomes 7.
            inverted_residual_setting ??= [
                (16, 3, 16, 16, false, false, 1), (16, 3, 64, 24, false, false, 2), (24, 3, 72, 24, false, false, 1),
                (24, 5, 72, 40, true, false, 2), (40, 5, 120, 40, true, false, 1), (40, 5, 120, 40, true, false, 1),
                (40, 3, 240, 80, false, true, 2), (80, 3, 200, 80, false, true, 1), (80, 3, 184, 80, false, true, 1),
                (80, 3, 184, 80, false, true, 1), (80, 3, 480, 112, true, true, 1), (112, 3, 672, 112, true, true, 1),
                (112, 5, 672, 160, true, true, 2), (160, 5, 960, 160, true, true, 1), (160, 5, 960, 160, true, true, 1)];
            // Sets the hidden width of the head, between the widening conv and the class layer.
            last_channel ??= 1280;

            // The stem, every block and the widening conv all share this factory, so all their
            // normalisation uses these eps and momentum values.
            Func<long, Module<Tensor, Tensor>> norm_layer = features => BatchNorm2d(features, eps: 0.001, momentum: 0.01);
            var layers = new List<Module<Tensor, Tensor>>
            {
                torchvision.ops.Conv2dNormActivation(input_channel, inverted_residual_setting[0].inp, kernel_size: 3, stride: 2,
                    norm_layer: norm_layer, activation_layer: inplace => Hardswish(inplace)),
            };
            foreach (var setting in inverted_residual_setting)
                layers.Add(new InvertedResidual(name, setting, norm_layer));
            // The widening conv takes the last row's output to six times its width. With the
            // defaults this is 160 to 960, and the head then maps 960 to 1280.
            var lastconv_input = inverted_residual_setting[^1].oup;
            layers.Add(torchvision.ops.Conv2dNormActivation(lastconv_input, 6 * lastconv_input, kernel_size: 1,
                norm_layer: norm_layer, activation_layer: inplace => Hardswish(inplace)));
            layers.Add(AdaptiveAvgPool2d(1));
            // Flattening from dimension 1 gives [N, 6 * lastconv_input] for the first Linear layer
            // of the head.
            layers.Add(Flatten(1));
            _features = Sequential(layers);
            _head = Sequential(
                Linear(6 * lastconv_input, last_channel.Value), Hardswish(true),
                Dropout(dropOut, true), Linear(last_channel.Value, num_classes));
            RegisterComponents();

            // Runs after registration, which is what lets named_modules see the layers.
            foreach (var (_, module) in named_modules())
            {
                // Conv weights use fan-out Kaiming normal and conv biases start at zero. BatchNorm
                // starts as an identity, and Linear weights use a normal distribution with
                // standard deviation 0.01.
                switch (module)
                {
                    case Conv2d conv:
                        init.kaiming_normal_(conv.weight, mode: init.FanInOut.FanOut);
                        if (conv.bias is not null) init.zeros_(conv.bias);
                        break;
                    case BatchNorm2d bn:
                        init.ones_(bn.weight);
                        init.zeros_(bn.bias);
                        break;
                    case Linear linear:
                        init.normal_(linear.weight, 0, 0.01);
                        init.zeros_(linear.bias);
                        break;
                }
            }

            // The move happens for any device type other than CPU.
            if (device != null && device.type != DeviceType.CPU)
                this.to(device);
        }

        public override Tensor forward(Tensor input) => _head.call(_features.call(input));

        /// <summary>
        /// Expands with a 1x1 conv (left out when the widths match), filters depthwise, optionally
        /// rescales channels by squeeze-excitation and projects back; the input is added back when
        /// stride is 1 and the widths match.
        /// </summary>
        private class InvertedResidual : Module<Tensor, Tensor>
        {
            private readonly Module<Tensor, Tensor> _block;
            private readonly bool _use_res_connect;

            public InvertedResidual(string caller, (long inp, long kernel, long exp, long oup, bool se, bool hs, long stride) setting,
                Func<long, Module<Tensor, Tensor>> norm_layer) : base(caller)
            {
                // The hs flag picks Hardswish for both activations of this block. Otherwise both
                // use ReLU.
                Func<bool, Module<Tensor, Tensor>> activation = setting.hs ? inplace => Hardswish(inplace) : inplace => ReLU(inplace);
                var layers = new List<Module<Tensor, Tensor>>();
                // The expanding conv is left out when widths already match. In the first default
                // row, 16 to 16, the depthwise layer takes the input directly.
                if (setting.exp != setting.inp)
                    layers.Add(torchvision.ops.Conv2dNormActivation(setting.inp, setting.exp, kernel_size: 1, norm_layer: norm_layer, activation_layer: activation));
                // With groups equal to exp, each channel gets its own filter. This is the only
                // layer in the block that applies the stride.
                layers.Add(torchvision.ops.Conv2dNormActivation(setting.exp, setting.exp, kernel_size: setting.kernel, stride: setting.stride,
                    groups: setting.exp, norm_layer: norm_layer, activation_layer: activation));
                if (setting.se)
                    layers.Add(torchvision.ops.SqueezeExcitation(setting.exp, MathHelper.MakeDivisible(setting.exp / 4, 8), scale_activation: () => Hardsigmoid()));
                // The projection has no bias, and its normalisation is followed by no activation.
                layers.Add(Conv2d(setting.exp, setting.oup, 1, bias: false));
                layers.Add(norm_layer(setting.oup));
                _block = Sequential(layers);
                // The default row (24, 3, 72, 24, stride 1) adds its input back. The row (16, 3,
                // 64, 24, stride 2) does not.
                _use_res_connect = setting.stride == 1 && setting.inp == setting.oup;
                RegisterComponents();
            }

            public override Tensor forward(Tensor input)
                => _use_res_connect ? input + _block.call(input) : _block.call(input);
        }
    }
}
