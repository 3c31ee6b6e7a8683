/*
 * Builds a configurable ResNet classifier: a stem of 7x7 convolution, norm, ReLU and max pooling,
 * four stages of residual blocks, then global average pooling, flattening and a linear head. The
 * constructor picks the block kind and per-stage block counts from the type. It fills the stages
 * through MakeLayer, which carries the running channel count and dilation from one call to the
 * next, so stages are built in order. It then either initializes weights or loads them from a
 * file. The nested BasicBlock and Bottleneck modules add a shortcut, optionally projected by a
 * downsample branch, to their convolution path.
 */
using TorchSharp;
using TorchSharp.Modules;
using static TorchSharp.torch;
using static TorchSharp.torch.nn;
using SolviTra.Core.TorchSharp.Module;

namespace SolviTra.Core.NN.Nets.Models
{
    public class ResNet : ModuleTensor
    {
        private readonly Module<Tensor, Tensor> _conv1;
        private readonly Module<Tensor, Tensor> _bn1;
        private readonly Module<Tensor, Tensor> _relu;
        private readonly Module<Tensor, Tensor> _maxpool;
        /// <summary>
        /// Kept so MakeLayer can build the downsample norms and hand the same factory to every
        /// block; it defaults to BatchNorm2d.
        /// </summary>
        private readonly Func<int, Module<Tensor, Tensor>> _norm_layer;

        /// <summary>
        /// Running dilation shared across MakeLayer calls; starts at 1 and is multiplied by a
        /// stage's stride each time that stage trades stride for dilation, so later stages inherit
        /// it.
        /// </summary>
        private int _dilation;
        private int _groups;
        private int _base_width;
        private readonly Sequential _layer1 = Sequential();
        private readonly Sequential _layer2 = Sequential();
        private readonly Sequential _layer3 = Sequential();
        private readonly Sequential _layer4 = Sequential();
        // Declared after the stages so that children are registered in forward order, which
        // IntermediateLayerGetter relies on.
        private readonly Module<Tensor, Tensor> _avgpool;
        private readonly Module<Tensor, Tensor> _flatten;
        private readonly Module<Tensor, Tensor> _fc;
        /// <summary>
        /// Channel count entering the next block; MakeLayer reads it for a stage's first block and
        /// then sets it to planes * expansion, which is why stages must be built in order 1 to 4.
        /// </summary>
        private int _in_planes = 64;

        public ResNet(
            LayerType resType,
            long input_width, 
            long input_height,
            long input_channel, int num_classes = 1000,
            bool zero_init_residual = false,
            int groups = 1, int width_per_group = 64,
            (bool replaceStride1, bool replaceStride2, bool replaceStride3)? replace_stride_with_dilation = null,
            Func<int, Module<Tensor, Tensor>>? norm_layer = null,
            string? weights_file = null,
            bool skipfc = true,
            Device? device = null)
            : base(resType.ToString(), input_width, input_height, input_channel, num_classes, device: device)
        {
            var (layers, blockFunc, expansion) = GetResNetConfig(resType);

            norm_layer = norm_layer != null ? norm_layer : (planes => BatchNorm2d(planes));
            _norm_layer = norm_layer;

            _in_planes = 64;
            _dilation = 1;
            _groups = groups;
            // Forwarded to every block; BasicBlock accepts only 1 and 64.
            _base_width = width_per_group;

            // Each flag trades the stride of stages 2 to 4 for dilation. For Bottleneck nets the
            // default dilates only the last stage, so overall downsampling is 16 instead of 32. For
            // example, a 224 input ends at 14x14 rather than 7x7. BasicBlock cannot dilate, so
            // ResNet-18/34 keep all strides.
            var (replaceStride1, replaceStride2, replaceStride3) = replace_stride_with_dilation ?? (false, false, expansion != 1);

            // The stem halves the size twice, in this stride-2 convolution and in the max pool, so
            // a 224x224 input reaches stage 1 as 56x56 with 64 channels.
            _conv1 = Conv2d(input_channel, _in_planes, kernel_size: 7, stride: 2, padding: 3, dilation: 1, bias: false);
            _bn1 = norm_layer(_in_planes);
            _relu = ReLU(inplace: true);
            _maxpool = MaxPool2d(kernel_size: 3, stride: 2, padding: 1);
            // Stage 1 keeps stride 1; stages 2 to 4 halve the size unless their flag turns the
            // stride into dilation.
            MakeLayer(
                _layer1,
                blockFunc,
                expansion,
                64, layers[0], 1);
            MakeLayer(
                _layer2,
                blockFunc,
                expansion,
                128, layers[1], 2, dilate: replaceStride1);
            MakeLayer(
                _layer3,
                blockFunc,
                expansion,
                256, layers[2], 2, dilate: replaceStride2);
            MakeLayer(
                _layer4,
                blockFunc,
                expansion,
                512, layers[3], 2, dilate: replaceStride3);
            _avgpool = AdaptiveAvgPool2d([1, 1]);
            _flatten = Flatten(start_dim: 1);
            // The head's input is the last stage's width: 512 for BasicBlock nets, 2048 for
            // Bottleneck.
            _fc = Linear(512 * expansion, num_classes);
            // Registers the fields as child modules, which named_modules and load below depend on.
            RegisterComponents();

            if (string.IsNullOrEmpty(weights_file)) //초기화
            {
                // Uses Kaiming normal in fan-out mode for every convolution, including those in
                // downsample branches, and weight 1 and bias 0 for BatchNorm2d and GroupNorm
                // layers; the Linear head keeps its default initialization.
                foreach (var (_, module) in named_modules())
                {
                    switch (module)
                    {
                        case Conv2d conv2d:
                            {
                                init.kaiming_normal_(conv2d.weight, 0, init.FanInOut.FanOut, init.NonlinearityType.ReLU);
                                break;
                            }
                        case BatchNorm2d batchNorm2d:
                            {
                                init.constant_(batchNorm2d.weight, 1);
                                init.constant_(batchNorm2d.bias, 0);
                                break;
                            }
                        case GroupNorm groupNorm:
                            {
                                init.constant_(groupNorm.weight, 1);
                                init.constant_(groupNorm.bias, 0);
                                break;
                            }
                    }
                }

                // 마지막 레이어 인덱스 초기화
                if (zero_init_residual)
                {
                    // Zeroes the scale of each block's last norm so the residual branch starts at
                    // zero and each block first passes only its shortcut through the final ReLU;
                    // only BatchNorm2d instances match, so norms from another factory are left as
                    // they are.
                    foreach (var (_, module) in named_modules())
                    {
                        switch (module)
                        {
                            case BasicBlock basicBlock:
                                if (basicBlock._bn2 is BatchNorm2d bn2d)
                                    init.constant_(bn2d.weight, 0);
                                break;
                            case Bottleneck bottleneck:
                                if (bottleneck._bn3 is BatchNorm2d bn3d)
                                    init.constant_(bn3d.weight, 0);
                                break;
                        }
                    }
                }

            }
            else
            {
                // With skipfc the classifier weight and bias entries are skipped, so their shape
                // need not match num_classes; the second argument asks for strict loading of
                // everything else, and no initialization runs on this path.
                load(weights_file, true, skipfc ? ["fc.weight", "fc.bias"] : null);
            }

            // Modules are created on the CPU by default, so a move is made only for other devices,
            // after the weights are in place.
            if (device != null && device.type != DeviceType.CPU)
                this.to(device);
        }

        /// <summary>
        /// Maps the type to per-stage block counts, a block factory and the block's expansion; the
        /// counts give the depth once stem and head are added, e.g. ResNet-50 has 3+4+6+3 = 16
        /// Bottlenecks x 3 convolutions + 2 = 50.
        /// </summary>
        private (int[], BlockFunc, int) GetResNetConfig(LayerType layerType)
        {
            switch (layerType)
            {
                case LayerType.R018: return (
                        [2, 2, 2, 2],
                        (in_planes, planes, stride, downsample, groups, base_width, dilation, norm_layer) =>
                        new BasicBlock(in_planes, planes, stride, downsample, groups, base_width, dilation, norm_layer),
                        BasicBlock.expansion);
                case LayerType.R034: return (
                        [3, 4, 6, 3],
                        (in_planes, planes, stride, downsample, groups, base_width, dilation, norm_layer) =>
                        new BasicBlock(in_planes, planes, stride, downsample, groups, base_width, dilation, norm_layer),
                        BasicBlock.expansion);
                case LayerType.R050: return (
                        [3, 4, 6, 3],
                        (in_planes, planes, stride, downsample, groups, base_width, dilation, norm_layer) =>
                        new Bottleneck(in_planes, planes, stride, downsample, groups, base_width, dilation, norm_layer),
                        Bottleneck.expansion);
                case LayerType.R101: return (
                        [3, 4, 23, 3],
                        (in_planes, planes, stride, downsample, groups, base_width, dilation, norm_layer) =>
                        new Bottleneck(in_planes, planes, stride, downsample, groups, base_width, dilation, norm_layer),
                        Bottleneck.expansion);
                case LayerType.R152: return (
                        [3, 8, 36, 3],
                        (in_planes, planes, stride, downsample, groups, base_width, dilation, norm_layer) =>
                        new Bottleneck(in_planes, planes, stride, downsample, groups, base_width, dilation, norm_layer),
                        Bottleneck.expansion);
                default: throw new NotImplementedException("구현되지 않은 Res Net Type");
            }
        }
        /// <summary>
        /// Appends one stage of blocks to modules. Only the first block may change stride or
        /// channels, so only it gets the downsample branch.
        /// </summary>
        private void MakeLayer(
            Sequential modules,
            BlockFunc block,
            int expansion,
            int planes, int blocks, int stride, bool dilate = false)
        {
            Sequential? downsample = null;
            // Captured before any change, so the first block of a dilated stage still uses the
            // previous dilation and only the following blocks use the new one.
            var dilation = _dilation;

            if (dilate)
            {
                // For example, ResNet-50's stage 4 by default: _dilation goes from 1 to 2 and
                // stride becomes 1, so the spatial size is kept while the later blocks get
                // dilation 2.
                _dilation *= stride;
                stride = 1;
            }
            // A projection is needed when the shortcut's shape would differ; ResNet-50 stage 1 has
            // stride 1 but 64 != 256 channels, while ResNet-18 stage 1 (64 == 64) needs none.
            if (stride != 1 || _in_planes != planes * expansion)
            {
                downsample = Sequential(
                    Conv2d(_in_planes, planes * expansion, kernel_size: 1, stride: stride, bias: false),
                    _norm_layer(planes * expansion));
            }
            modules.append(block(_in_planes, planes, stride, downsample, _groups, _base_width, dilation, _norm_layer));
            _in_planes = planes * expansion;
            for (int i = 1; i < blocks; i++)
            {
                // Stride stays at its default of 1 and downsample at null, since input and output
                // shapes now match.
                modules.append(block(_in_planes, planes, groups: _groups, base_width: _base_width, dilation: _dilation, norm_layer: _norm_layer));
            }
        }

        public override Tensor forward(Tensor input)
        {
            // Disposes the intermediate tensors made inside; MoveToOuter keeps only the logits,
            // shaped [batch, num_classes], alive for the caller.
            using (var scope = NewDisposeScope()) // 캡슐화 실행
            {
                Tensor x;
                x = _maxpool.call(_relu.call(_bn1.call(_conv1.call(input))));
                x = _layer1.call(x);
                x = _layer2.call(x);
                x = _layer3.call(x);
                x = _layer4.call(x);
                var output = _fc.call(_flatten.call(_avgpool.call(x)));
                scope.MoveToOuter(output);
                return output;
            }
        }

        /// <summary>
        /// Disposes each child explicitly, then lets the base class finish.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                _conv1.Dispose();
                _bn1.Dispose();
                _relu.Dispose();
                _maxpool.Dispose();
                _avgpool.Dispose();
                _flatten.Dispose();
                _fc.Dispose();
                _layer1.Dispose();
                _layer2.Dispose();
                _layer3.Dispose();
                _layer4.Dispose();
            }

            base.Dispose(disposing);
        }

        //RESNET =18, 34
        private class BasicBlock
            : Module<Tensor, Tensor>
        {
            /// <summary>
            /// Output channels equal planes, so stage widths stay 64, 128, 256 and 512.
            /// </summary>
            public static int expansion = 1;

            private readonly Module<Tensor, Tensor> _conv1;
            private readonly Module<Tensor, Tensor> _bn1;
            private readonly Module<Tensor, Tensor> _conv2;
           internal readonly Module<Tensor, Tensor> _bn2;
            private readonly Module<Tensor, Tensor> _relu1;
            private readonly Module<Tensor, Tensor> _downsample;

            public BasicBlock(
                int in_planes,
                int planes,
                int stride,
                Module<Tensor, Tensor>? downsample = null,
                int groups = 1, int base_width = 64, int dilation = 1, Func<int, Module<Tensor, Tensor>>? norm_layer = null)
                : base(nameof(BasicBlock))
            {
                // Only the plain layout is supported: grouped or wider blocks throw here, and a
                // stage given a true dilation flag throws once its second block receives dilation
                // 2.
                if ((groups != 1) || (base_width != 64))
                    throw new ArgumentException($"{nameof(BasicBlock)} only supports groups=1 and base_width=64");
                if (dilation > 1)
                    throw new NotImplementedException($"dilation > 1 not supported in {nameof(BasicBlock)}");
                if (norm_layer == null)
                    norm_layer = (c => BatchNorm2d(c));

                _conv1 = Conv2d(in_planes, planes, kernel_size: 3, stride: stride, padding: 1, bias: false);
                _bn1 = norm_layer(planes);
                _relu1 = ReLU(inplace: true);
                _conv2 = Conv2d(planes, planes, kernel_size: 3, stride: 1, padding: 1, bias: false);
                _bn2 = norm_layer(planes);
                _downsample = downsample;
                RegisterComponents();
            }

            public override Tensor forward(Tensor input)
            {
                // This is the shortcut; when downsample exists it is replaced by the projection so
                // its shape matches the output for the addition.
                var identity = input;
                var output = _relu1.call(_bn1.call(_conv1.call(input)));
                output = _bn2.call(_conv2.call(output));
                if (_downsample != null)
                    identity = _downsample.call(input);
                // Adds the shortcut into output in place, then applies ReLU in place.
                return output.add_(identity).relu_();
            }

            protected override void Dispose(bool disposing)
            {
                if (disposing)
                {
                    _conv1.Dispose();
                    _bn1.Dispose();
                    _conv2.Dispose();
                    _bn2.Dispose();
                    _relu1.Dispose();
                    _downsample?.Dispose();
                }
                base.Dispose(disposing);
            }
        }


        //RESNET =50, 101, 152
        private class Bottleneck : Module<Tensor, Tensor>
        {
            /// <summary>
            /// The last 1x1 convolution widens to 4 x planes, e.g. 64 to 256 in stage 1.
            /// </summary>
            public static int expansion = 4;

            private readonly Module<Tensor, Tensor> _conv1;
            private readonly Module<Tensor, Tensor> _bn1;
            private readonly Module<Tensor, Tensor> _conv2;
            private readonly Module<Tensor, Tensor> _bn2;
            private readonly Module<Tensor, Tensor> _conv3;
            internal readonly Module<Tensor, Tensor> _bn3;
            private readonly Module<Tensor, Tensor> _relu1;
            private readonly Module<Tensor, Tensor> _relu2;
            private readonly Module<Tensor, Tensor> _downsample;

            public Bottleneck(
                int in_planes,
                int planes,
                int stride,
                Module<Tensor, Tensor>? downsample = null,
                int groups = 1, int base_width = 64, int dilation = 1, Func<int, Module<Tensor, Tensor>>? norm_layer = null)
                : base(nameof(Bottleneck))
            {
                if (norm_layer == null)
                    norm_layer = (b => BatchNorm2d(b));
                // Inner width of the 3x3 convolution: 64 planes with the defaults stays 64; with
                // groups 32 and base_width 4 it is (int)(64 * 4 / 64.0) * 32 = 128.
                var width = (int)(planes * (base_width / 64.0)) * groups;

                _conv1 = Conv2d(in_planes, width, 1, 1, 0, bias: false);
                _bn1 = norm_layer(width);
                _relu1 = ReLU(inplace: true);
                // Stride sits on the 3x3 convolution; padding equal to dilation keeps the size
                // unchanged when stride is 1.
                _conv2 = Conv2d(width, width, kernel_size: 3, stride: stride, padding: dilation, groups: groups, dilation: dilation, bias: false);
                _bn2 = norm_layer(width);
                _relu2 = ReLU(inplace: true);
                _conv3 = Conv2d(width, expansion * planes, 1, 1, 0, bias: false);
                _bn3 = norm_layer(expansion * planes);
                _downsample = downsample;
                RegisterComponents();
            }

            public override Tensor forward(Tensor input)
            {
                var identity = input;
                var output = _relu1.call(_bn1.call(_conv1.call(input)));
                output = _relu2.call(_bn2.call(_conv2.call(output)));
                output = _bn3.call(_conv3.call(output));
                if (_downsample != null)
                    identity = _downsample.call(input);
                return output.add_(identity).relu_();
            }

            protected override void Dispose(bool disposing)
            {
                if (disposing)
                {
                    _conv1.Dispose();
                    _bn1.Dispose();
                    _bn2.Dispose();
                    _bn3.Dispose();
                    _conv2.Dispose();
                    _conv3.Dispose();
                    _relu1.Dispose();
                    _relu2.Dispose();
                    _downsample?.Dispose();
                }
                base.Dispose(disposing);
            }
        }

        /// <summary>
        /// Shared constructor signature for both block kinds; its defaults let MakeLayer omit
        /// stride and downsample for a stage's later blocks.
        /// </summary>
        public delegate Module<Tensor, Tensor> BlockFunc(
             int inplanes,
             int planes,
             int stride = 1,
             Module<Tensor, Tensor>? downsample = null,
             int groups = 1, int base_width = 64, int dilation = 1, Func<int, Module<Tensor, Tensor>>? norm_layer = null);

        /// <summary>
        /// Selects the depth; the name also becomes the module name passed to the base class, and
        /// any value GetResNetConfig lacks throws NotImplementedException.
        /// </summary>
        public enum LayerType
        {
            R018,
            R034,
            R050,
            R101,
            R152
        }
    }
}
