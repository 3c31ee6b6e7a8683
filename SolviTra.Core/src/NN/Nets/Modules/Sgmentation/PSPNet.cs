/*
 * Builds and runs a segmentation network that turns an image tensor into one score map per class.
 * The constructor creates most layers on the CPU, registers them, and then moves the whole module
 * to the requested device. forward runs a stem convolution and twelve residual blocks, with two
 * 2x2 max pools between them, then two transposed convolutions. It average-pools that map with
 * windows of the whole, half, quarter and eighth of the input's size. Each pooled map passes
 * through its own 1x1 convolution and upsampling stack and is resized to the backbone map. The
 * four results are concatenated with that map before batch norm, ReLU and the final convolution.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using TorchSharp;
using SolviTra.Core.NN.Helpers.TorchSharpHelpers;
using SolviTra.Core.TorchSharp.Module;
using Torch = global::TorchSharp.torch;
using nn = global::TorchSharp.torch.nn;
using Sequential = global::TorchSharp.Modules.Sequential;


namespace SolviTra.Core.NN.Nets.Modules.Sgmentation
{
    public class PSPNet:ModuleTensor
    {
        private readonly Conv2D _conv_stem;

        /// <summary>
        /// Channels widen from 16 to 128 in three steps, at blocks 02, 05 and 08; the other blocks
        /// keep their width.
        /// </summary>
        private readonly ResBlock _res_block01;
        private readonly ResBlock _res_block02;
        private readonly ResBlock _res_block03;
        private readonly ResBlock _res_block04;
        private readonly ResBlock _res_block05;
        private readonly ResBlock _res_block06;
        private readonly ResBlock _res_block07;
        private readonly ResBlock _res_block08;
        private readonly ResBlock _res_block09;
        private readonly ResBlock _res_block10;
        private readonly ResBlock _res_block11;
        private readonly ResBlock _res_block12;

        /// <summary>
        /// These use the same arguments as the doubling layers of UpsampleSequential and run in
        /// series on the output of the last residual block.
        /// </summary>
        private readonly ConvTranspose2D _conv_up1;
        private readonly ConvTranspose2D _conv_up2;

        private readonly Conv2D _conv_g1;
        private readonly Conv2D _conv_g2;
        private readonly Conv2D _conv_g3;
        private readonly Conv2D _conv_g4;

        /// <summary>
        /// Indexed like the pools: seq1 serves the coarsest grid and gets the most layers, seq4 the
        /// finest grid and the fewest.
        /// </summary>
        private readonly Sequential _conv_up_seq1;
        private readonly Sequential _conv_up_seq2;
        private readonly Sequential _conv_up_seq3;
        private readonly Sequential _conv_up_seq4;

        private readonly BatchNorm2D _bn_head;
        private readonly Conv2D _conv_head;

        public PSPNet(string name, long input_width, long input_height, long input_channel = 1, long class_number = 2, Torch.Device? device = null) : base(name, input_width, input_height, input_channel, class_number, null)
        {
            var _real_device = Torch.CPU;

            _conv_stem = new Conv2D("conv_stem_", input_channel, 16, (3, 3), (1, 1), (0, 0), (1, 1), _real_device);

            _res_block01 = new ResBlock("res_block01_", 16, 16, 8, (3, 3), (1, 1), _real_device);
            _res_block02 = new ResBlock("res_block02_", 16, 32, 16, (3, 3), (1, 1), _real_device);
            _res_block03 = new ResBlock("res_block03_", 32, 32, 16, (3, 3), (1, 1), _real_device);
            _res_block04 = new ResBlock("res_block04_", 32, 32, 16, (3, 3), (1, 1), _real_device);
            _res_block05 = new ResBlock("res_block05_", 32, 64, 32, (3, 3), (1, 1), _real_device);
            _res_block06 = new ResBlock("res_block06_", 64, 64, 32, (3, 3), (1, 1), _real_device);
            _res_block07 = new ResBlock("res_block07_", 64, 64, 32, (3, 3), (1, 1), _real_device);
            _res_block08 = new ResBlock("res_block08_", 64, 128, 64, (3, 3), (1, 1), _real_device);
            _res_block09 = new ResBlock("res_block09_", 128, 128, 64, (3, 3), (1, 1), _real_device);
            _res_block10 = new ResBlock("res_block10_", 128, 128, 64, (3, 3), (1, 1), _real_device);
            _res_block11 = new ResBlock("res_block11_", 128, 128, 64, (3, 3), (1, 1), _real_device);
            _res_block12 = new ResBlock("res_block12_", 128, 128, 64, (3, 3), (1, 1), _real_device);

            _conv_up1 = new ConvTranspose2D("conv_up1_", 128, 128, 4, 2, 1, 0, 1, real_device: _real_device);
            _conv_up2 = new ConvTranspose2D("conv_up2_", 128, 128, 4, 2, 1, 0, 1, real_device: _real_device);

            _conv_g1 = new Conv2D("conv_g1_", 128, 128, (1, 1), (1, 1), (0, 0), (1, 1), _real_device);
            _conv_g2 = new Conv2D("conv_g2_", 128, 128, (1, 1), (1, 1), (0, 0), (1, 1), _real_device);
            _conv_g3 = new Conv2D("conv_g3_", 128, 128, (1, 1), (1, 1), (0, 0), (1, 1), _real_device);
            _conv_g4 = new Conv2D("conv_g4_", 128, 128, (1, 1), (1, 1), (0, 0), (1, 1), _real_device);

            // These calls read _input_dimensions, so the width given at construction fixes the
            // layer counts. With width 64, seq1 gets log2(64)=6 layers, seq2 5, seq3 4 and seq4 3.
            _conv_up_seq1 = UpsampleSequential("conv_up_seq1_", 1, 128, _real_device);
            _conv_up_seq2 = UpsampleSequential("conv_up_seq2_", 2, 128, _real_device);
            _conv_up_seq3 = UpsampleSequential("conv_up_seq3_", 4, 128, _real_device);
            _conv_up_seq4 = UpsampleSequential("conv_up_seq4_", 8, 128, _real_device);

            // 128 * 5 = 640
            _bn_head = new BatchNorm2D("bn_h", 640, device: device);
            _conv_head = new Conv2D("conv_head_", 640, class_number, (3, 3), (1, 1), (0, 0), (1, 1), _real_device);

            // RegisterComponents turns the module fields into submodules, so it must follow every
            // field assignment. A layer assigned later would be left out of the parameters, saving
            // and the move below.
            RegisterComponents();

            // The module is moved only when a device was given and differs from the CPU; with a
            // null device everything stays on the CPU.
            if (device != null && _real_device != device)
                this.to(device);
        }

        public override Torch.Tensor forward(Torch.Tensor input)
        {
            // Width and height come from the stored input dimensions, not from the tensor, so the
            // pooling windows below assume the tensor has the size the network was built for.
            var input_width = this._input_dimensions[1];
            var input_height = this._input_dimensions[2];

            var output = _conv_stem.forward(input);

            output = _res_block01.forward(output);
            // This is the first of two halvings of height and width; the second follows block 03.
            // An odd size rounds down, so 65 becomes 32.
            output = nn.functional.max_pool2d(output, (2, 2), (2, 2));

            // Despite the names, block02_output ends up holding the output of blocks 02 to 04,
            // block04_output that of 05 to 07, and block08_output that of 08 to 12.
            var block02_output = _res_block02.forward(output);
            block02_output = _res_block03.forward(block02_output);
            block02_output = nn.functional.max_pool2d(block02_output, (2, 2), (2, 2));

            block02_output = _res_block04.forward(block02_output);

            var block04_output = _res_block05.forward(block02_output);
            block04_output = _res_block06.forward(block04_output);
            block04_output = _res_block07.forward(block04_output);

            var block08_output = _res_block08.forward(block04_output);
            block08_output = _res_block09.forward(block08_output);
            block08_output = _res_block10.forward(block08_output);
            block08_output = _res_block11.forward(block08_output);
            block08_output = _res_block12.forward(block08_output);

            // upconv_output2 is the backbone map: it feeds all four pools and also joins the
            // concatenation directly.
            var upconv_output = _conv_up1.forward(block08_output);
            var upconv_output2 = _conv_up2.forward(upconv_output);

            // A window over the whole map gives a 1x1 grid. The next three calls give 2x2, 4x4 and
            // 8x8 grids when width and height divide by 8. Windows are (height, width).
            var pool01 = nn.functional.avg_pool2d(upconv_output2, (input_height, input_width), (input_height, input_width));

            // Window and stride are equal, so tiles don't overlap. Integer division rounds down: a
            // height of 100 gives windows of 50, 25 and 12.
            var pool02 = nn.functional.avg_pool2d(upconv_output2, (input_height / 2, input_width / 2), (input_height / 2, input_width / 2));
            var pool03 = nn.functional.avg_pool2d(upconv_output2, (input_height / 4, input_width / 4), (input_height / 4, input_width / 4));
            var pool04 = nn.functional.avg_pool2d(upconv_output2, (input_height / 8, input_width / 8), (input_height / 8, input_width / 8));

            var conv_g_output = _conv_g1.forward(pool01);
            var conv_g_output2 = _conv_g2.forward(pool02);
            var conv_g_output3 = _conv_g3.forward(pool03);
            var conv_g_output4 = _conv_g4.forward(pool04);


            // The doublings reach the backbone map's size only for a square power-of-two ratio,
            // so each branch is then resized to that map.
            var backbone_size = upconv_output2.shape[2..];
            // up1
            var conv_g_output_up = nn.functional.interpolate(_conv_up_seq1.forward(conv_g_output), backbone_size, mode: Torch.InterpolationMode.Bilinear, align_corners: false);
            // up2
            var conv_g_output_up2 = nn.functional.interpolate(_conv_up_seq2.forward(conv_g_output2), backbone_size, mode: Torch.InterpolationMode.Bilinear, align_corners: false);
            // up3
            var conv_g_output_up3 = nn.functional.interpolate(_conv_up_seq3.forward(conv_g_output3), backbone_size, mode: Torch.InterpolationMode.Bilinear, align_corners: false);
            // up4
            var conv_g_output_up4 = nn.functional.interpolate(_conv_up_seq4.forward(conv_g_output4), backbone_size, mode: Torch.InterpolationMode.Bilinear, align_corners: false);

            // Joined on dim 1, the channel axis: four branches of 128 plus the backbone's 128 make
            // the 640 that _bn_head and _conv_head expect. Changing this order changes which head
            // weights see which level.
            var concat_out = Torch.cat(new Torch.Tensor[] { conv_g_output_up, conv_g_output_up2, conv_g_output_up3, conv_g_output_up4, upconv_output2 }, 1);

            concat_out = nn.functional.
                            relu(_bn_head.forward(concat_out));

            concat_out = _conv_head.forward(concat_out);

            // The result holds raw per-class scores, with no softmax or sigmoid applied.
            return concat_out;
        }
        /// <summary>
        /// The second argument is a grid size, not a channel count. It gives log2(input width /
        /// that value), rounded down, stride-2 layers of output_channel channels, bringing the grid
        /// near the input's size. For example, a width of 128 and a grid of 4 give 5 layers, each
        /// doubling the size. A ratio of 1 gives an empty Sequential.
        /// </summary>
        private Sequential UpsampleSequential(string caller, long grid_size, long output_channel, Torch.Device device)
        {
            var layers = new List<ConvTranspose2D>();

            // Integer division runs before Math.Log2, and the cast truncates. Width 100 with grid
            // 8 gives 100/8=12, and log2 12≈3.58, so 3 layers. Height plays no part in the count.
            for (var index = 0; index < (int)Math.Log2(_input_dimensions[1] / grid_size); index++)
            {
                // The caller's prefix plus a 1-based index gives each layer's parameters a
                // distinct name.
                layers.Add(new ConvTranspose2D($"{caller}convT{index + 1}", output_channel, output_channel, 4, 2, 1, 0, 1, real_device: device));
            }
            return nn.Sequential(layers.ToArray());
        }

    }
}
