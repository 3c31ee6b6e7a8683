/*
 * Builds a MobileNetV2-style image classifier in TorchSharp: a stem convolution, a stack of
 * inverted-residual blocks laid out by a table of rows, a 1x1 convolution to a wide final width,
 * then global average pooling, dropout and a linear layer. The constructor threads a running
 * channel count through every block so each block's input matches the previous output. It
 * registers the layers first and only then initialises weights by walking the named modules.
 * InvertedResidual is the default block: it can expand channels, runs a depthwise convolution,
 * projects back down, and adds its input back when shapes match.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using TorchSharp;
using TorchSharp.Modules;
using static TorchSharp.torch;
using static TorchSharp.torch.nn;
using static TorchSharp.torch.nn.functional;
using static TorchSharp.torchvision.ops;
using SolviTra.Core.TorchSharp.Module;
using SolviTra.Core.Infrastructure.Helpers;

namespace SolviTra.Core.NN.Nets.Models
{
    public class MobileNetV2 : ModuleTensor
    {
        #region Methods

        public MobileNetV2(string caller,
            long input_width,
            long input_height,
            long input_channel,
            long num_classes = 1000,
            double width_mult = 1.0,
            long[][] inverted_residual_setting = null,
            long round_nearest = 8,
            Func<long, long, long, long, Func<long, Module<Tensor, Tensor>>, Module<Tensor, Tensor>> block = null,
            Func<long, Module<Tensor, Tensor>> norm_layer = null,
            double dropout = 0.2, torch.Device device = null)
            : base(caller, input_width, input_height, input_channel, num_classes, device)
        {
            // The factory receives input channels, output channels, stride, expansion ratio and
            // the norm factory. The default uses caller, or an empty string when it is null, as
            // the block's name prefix.
            if (block == null)
                block = (inp, output_channel, stride, t, norm) => new InvertedResidual(caller ?? "", inp, output_channel, stride, t, norm);
            if (norm_layer == null)
                norm_layer = (feature) => BatchNorm2d(feature);
            long last_channel = 1280;
            if (inverted_residual_setting == null)
            {
                inverted_residual_setting = new long[][]{
                    new long[]{ 1, 16, 1, 1 },
                    new long[]{ 6, 24, 2, 2 },
                    new long[]{ 6, 32, 3, 2 },
                    new long[]{ 6, 64, 4, 2 },
                    new long[]{ 6, 96, 3, 1 },
                    new long[]{ 6, 160, 3, 2 },
                    new long[]{ 6, 320, 1, 1 }
                };
            }
            // Each row is later read as four values. This check only looks at whether the table is
            // empty and at the first row's length.
            if (inverted_residual_setting.Length == 0 || inverted_residual_setting[0].Length != 4)
                throw new ArgumentException($"inverted_residual_setting should be non-empty or a 4-element list, got {inverted_residual_setting}");
            // The stem takes the image's channels to 32, scaled by width_mult like every block.
            long current_channel = MathHelper.MakeDivisible(32 * width_mult, round_nearest);
            // Math.Max stops widths below 1 from shrinking the final layer. With width_mult 0.5
            // the value before rounding stays 1280, while 1.4 gives 1792.
            this._last_channel = MathHelper.MakeDivisible(last_channel * Math.Max(1, width_mult), round_nearest);
            {
                var indexed = new List<Module<Tensor, Tensor>>();
                indexed.Add(torchvision.ops.Conv2dNormActivation(input_channel, current_channel, kernel_size: 3, stride: 2, norm_layer: norm_layer, activation_layer: (inplace) => ReLU6(inplace)));
                foreach (var row in inverted_residual_setting)
                {
                    // t is the expansion ratio, c the base output channels, n how many blocks the
                    // row adds, and s the stride of its first block.
                    long t = row[0], c = row[1], n = row[2], s = row[3];
                    var output_channel = MathHelper.MakeDivisible(c * width_mult, round_nearest);
                    for (int i = 0; i < n; i++)
                    {
                        // Only the first block of a row downsamples. In the default table the stem
                        // and the four rows with s = 2 give a total stride of 32, so a 224 by 224
                        // input ends as a 7 by 7 map.
                        long stride = (i == 0 ? s : 1);
                        indexed.Add(block(current_channel, output_channel, stride, t, norm_layer));
                        // Later blocks in the same row take output_channel in and out, so with
                        // stride 1 they qualify for the residual add.
                        current_channel = output_channel;
                    }
                }
                // Final 1x1 convolution widening to _last_channel, which is also the classifier's
                // input size.
                indexed.Add(torchvision.ops.Conv2dNormActivation(current_channel, this._last_channel, kernel_size: 1, norm_layer: norm_layer, activation_layer: (inplace) => ReLU6(inplace)));
                this._features = Sequential(indexed);
            }
            this._classifier = Sequential(
                Dropout(dropout),
                Linear(this._last_channel, num_classes));
            RegisterComponents();
            // Runs after registration, which is what lets named_modules see the layers. Conv
            // weights use fan-out Kaiming normal, and normalisation layers start as an
            // identity with scale 1 and shift 0. Linear weights start from a small normal
            // distribution with standard deviation 0.01, and every bias starts at zero.
            foreach (var (_, m) in named_modules())
            {
                if (m is Conv2d conv2d)
                {
                    init.kaiming_normal_(conv2d.weight, mode: init.FanInOut.FanOut, nonlinearity: init.NonlinearityType.LeakyReLU);
                    if (conv2d.bias is not null)
                        init.zeros_(conv2d.bias);
                    continue;
                }
                if (m is BatchNorm2d batchNorm2d)
                {
                    init.ones_(batchNorm2d.weight);
                    init.zeros_(batchNorm2d.bias);
                    continue;
                }
                if (m is GroupNorm groupNorm)
                {
                    init.ones_(groupNorm.weight);
                    init.zeros_(groupNorm.bias);
                    continue;
                }
                if (m is Linear linear)
                {
                    init.normal_(linear.weight, 0, 0.01);
                    init.zeros_(linear.bias);
                    continue;
                }
            }
            // Only CUDA devices trigger a move; for any other device the module stays where its
            // layers were created.
            if (device != null && device.type == DeviceType.CUDA)
                this.to(device);
        }
        public override Tensor forward(Tensor input)
        {
            input = this._features.call(input);
            // Pooling to 1 by 1 lets any input size reach the classifier. Flatten from dimension 1
            // keeps the batch and gives shape [N, _last_channel].
            input = torch.nn.functional.adaptive_avg_pool2d(input, (1, 1));
            input = torch.flatten(input, 1);
            input = this._classifier.call(input);
            return input;
        }
        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                // Child sequences are disposed before the base class runs its own cleanup.
                this._classifier.Dispose();
                this._features.Dispose();
            }
            base.Dispose(disposing);
        }

        #endregion
        public class InvertedResidual : ModuleTensor
        {
            #region Methods

            public InvertedResidual(string caller, long inp, long oup, long stride, double expand_ratio, Func<long, Module<Tensor, Tensor>> norm_layer = null)
                : base(caller, inp, oup, 1, 2)
            {
                // Any stride other than 1 or 2 is rejected before layers are built.
                if (stride != 1 && stride != 2)
                    throw new ArgumentOutOfRangeException($"stride should be 1 or 2 insted of {stride}");

                this._stride = stride;

                if (norm_layer == null)
                    norm_layer = (features) => BatchNorm2d(features);
                // Example: 24 input channels with ratio 6 gives 144 hidden channels.
                var hidden_dim = (long)Math.Round(inp * expand_ratio);
                // The skip connection needs an unchanged shape, so it is used only without
                // downsampling and with equal channel counts.
                this._use_res_connect = this._stride == 1 && inp == oup;

                var layers = new List<(string, Module<Tensor, Tensor>)>();
                // With ratio 1 there is no expansion layer, and hidden_dim equals inp, so the
                // depthwise stage works directly on the input channels.
                if (expand_ratio != 1)
                {
                    layers.Add(($"{caller}-Conv2dNormActivation1", torchvision.ops.Conv2dNormActivation(inp, hidden_dim, kernel_size: 1, norm_layer: norm_layer, activation_layer: (inplace) => ReLU6(inplace))));
                }
                // groups equal to hidden_dim makes this a depthwise convolution, one filter per
                // channel; it carries the block's stride.
                layers.Add(($"{caller}-Conv2dNormActivation2", torchvision.ops.Conv2dNormActivation(hidden_dim, hidden_dim, stride: stride, groups: hidden_dim, norm_layer: norm_layer, activation_layer: (inplace) => ReLU6(inplace))));
                // A 1x1 projection without bias, since the norm layer after it supplies the shift.
                // No activation follows.
                layers.Add(($"{caller}-Conv2d", nn.Conv2d(hidden_dim, oup, 1, 1, 0, bias: false)));
                layers.Add(($"{caller}-normlayer", norm_layer(oup)));

                this._conv = Sequential(layers);
                this._out_channels = oup;
                this._is_cn = stride > 1;

                RegisterComponents();
            }
            /// <summary>
            /// Adds the input to the branch output only when _use_res_connect was set in the
            /// constructor.
            /// </summary>
            public override Tensor forward(Tensor input)
                => this._use_res_connect ? input + this._conv.call(input) : this._conv.call(input);

            #endregion
            #region Members

            private readonly bool _is_cn;

            private readonly Module<Tensor, Tensor> _conv;

            private readonly long _out_channels;

            private readonly long _stride;

            private readonly bool _use_res_connect;

            #endregion
        }
        #region Members

        /// <summary>
        /// Dropout followed by a linear map from _last_channel to num_classes.
        /// </summary>
        private readonly Module<Tensor, Tensor> _classifier;

        /// <summary>
        /// Stem, all inverted-residual blocks and the final 1x1 convolution, run in that order.
        /// </summary>
        private readonly Module<Tensor, Tensor> _features;

        /// <summary>
        /// Rounded final width, shared by the last feature layer and the classifier.
        /// </summary>
        private readonly long _last_channel;

        #endregion
    }
}
