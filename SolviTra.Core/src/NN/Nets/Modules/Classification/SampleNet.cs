/*
 * Image classifier built from a convolution stem, sixteen MBConv2D blocks, and a head that maps
 * 384 channels to class_number channels. The head applies batch norm and ReLU, then a convolution.
 * Forward runs these in order, with a 2x2 max pool after blocks 2, 4, 9 and 12 and an 8x8 max pool
 * at the end. The constructor builds and registers every layer on the CPU. It then runs one
 * MBConv2DTest pass when the image file holds four pixels, and finally moves the module to the
 * requested device.
 */
using Emgu.CV;
using Emgu.CV.CvEnum;
using TorchSharp;
using TorchSharp.Modules;
using SolviTra.Core.NN.Helpers.TorchSharpHelpers;
using SolviTra.Core.NN.Nets.Modules.Classification;
using SolviTra.Core.TorchSharp.Module;
using static TorchSharp.torch;

namespace SolviTra.Core.NN.Nets.Modules.Classification;

public class SampleNet : ModuleTensor
{
    //ConvStem
    private readonly Conv2D _conv_stem;

    //Stack1
    private readonly MBConv2D _mb_conv1;
    private readonly MBConv2D _mb_conv2;
    private readonly MBConv2D _mb_conv3;
    private readonly MBConv2D _mb_conv4;
    private readonly MBConv2D _mb_conv5;
    private readonly MBConv2D _mb_conv6;
    private readonly MBConv2D _mb_conv7;
    private readonly MBConv2D _mb_conv8;
    private readonly MBConv2D _mb_conv9;
    private readonly MBConv2D _mb_conv10;
    private readonly MBConv2D _mb_conv11;
    private readonly MBConv2D _mb_conv12;
    private readonly MBConv2D _mb_conv13;
    private readonly MBConv2D _mb_conv14;
    private readonly MBConv2D _mb_conv15;
    private readonly MBConv2D _mb_conv16;

    //Head
    private readonly BatchNorm2D _bn_head;
    private readonly Conv2D _conv_head;

    public SampleNet(
        string name,
        long input_width,
        long input_height,
        long input_channel = 1,
        long class_number = 2,
        Device device = null
    )
        : base(name, input_width, input_height, input_channel, class_number, null)
    {
        // Every layer below is created on this CPU device whatever device is passed in; the base
        // constructor receives null for its device.
        var device_cpu = CPU;

        _conv_stem = new Conv2D(
            "_conv_stem",
            input_channel,
            32,
            (3, 3),
            (1, 1),
            (0, 0),
            (1, 1),
            PaddingModes.Zeros,
            1,
            true,
            device_cpu
        );

        // Channel counts chain from block to block: each block's first count equals the previous
        // block's second. They go from the stem's 32 down to 16 and up to 384 at block 16, which
        // _bn_head expects.
        _mb_conv1 = new MBConv2D(
            "_mb_conv1",
            32, 16, 32, (3, 3), (1, 1),
            device_cpu
        );

        _mb_conv2 = new MBConv2D(
            "_mb_conv2",
            16, 32, 64, (3, 3), (1, 1),
            device_cpu
        );

        _mb_conv3 = new MBConv2D(
            "_mb_conv3",
            32, 32, 64, (3, 3), (1, 1),
            device_cpu
        );

        _mb_conv4 = new MBConv2D(
            "_mb_conv4",
            32, 48, 96, (3, 3), (1, 1),
            device_cpu
        );

        _mb_conv5 = new MBConv2D(
            "_mb_conv5",
            48, 96, 96, (3, 3), (1, 1),
            device_cpu
        );

        _mb_conv6 = new MBConv2D(
            "_mb_conv6",
            96, 96, 192, (3, 3), (1, 1),
            device_cpu
        );

        _mb_conv7 = new MBConv2D(
            "_mb_conv7",
            96, 96, 192, (3, 3), (1, 1),
            device_cpu
        );

        _mb_conv8 = new MBConv2D(
            "_mb_conv8",
            96, 128, 256, (3, 3), (1, 1),
            device_cpu
        );

        _mb_conv9 = new MBConv2D(
            "_mb_conv9",
            128, 128, 256, (3, 3), (1, 1),
            device_cpu
        );

        _mb_conv10 = new MBConv2D(
            "_mb_conv10",
            128, 128, 256, (3, 3), (1, 1),
            device_cpu
        );

        _mb_conv11 = new MBConv2D(
            "_mb_conv11",
            128, 224, 256, (3, 3), (1, 1),
            device_cpu
        );

        _mb_conv12 = new MBConv2D(
            "_mb_conv12",
            224, 224, 448, (3, 3), (1, 1),
            device_cpu
        );

        _mb_conv13 = new MBConv2D(
            "_mb_conv13",
            224, 224, 448, (3, 3), (1, 1),
            device_cpu
        );

        _mb_conv14 = new MBConv2D(
            "_mb_conv14",
            224, 224, 448, (3, 3), (1, 1),
            device_cpu
        );

        _mb_conv15 = new MBConv2D(
            "_mb_conv15",
            224, 224, 448, (3, 3), (1, 1),
            device_cpu
        );

        _mb_conv16 = new MBConv2D(
            "_mb_conv16",
            224, 384, 384, (3, 3), (1, 1),
            device_cpu
        );

        _bn_head = new BatchNorm2D(
            "bn_head",
            384,
            1e-05,
            0.1,
            true,
            true,
            device_cpu);

        // Gives one output channel per class, so with class_number 2 the head outputs two
        // channels.
        _conv_head = new Conv2D(
            "_conv_head",
            384,
            class_number,
            (3, 3),
            (1, 1),
            (0, 0),
            (1, 1),
            PaddingModes.Zeros,
            1,
            true,
            device_cpu
        );

        // Registration comes before the trial pass and before the device move, because to(device)
        // moves only registered submodules and parameters.
        RegisterComponents();

        // Grayscale read gives one byte per pixel. view(1, 1, 2, 2) below only succeeds if the
        // image has exactly four pixels, so without such a file the trial pass is skipped.
        var img = new Mat(@"D:\Train\1234.png", ImreadModes.Grayscale);
        var data = img.GetRawData();
        var pixels = data.Select(dt => (float)dt).ToArray();
        if (pixels.Length == 4)
        {
            // Input 1, output 2 and bottleneck 2 channels make the block take its convolution
            // shortcut and give its SELayer a hidden width of 2 / 2 = 1.
            var testBlock = new MBConv2DTest("bb", 1L, 2L, 2L, (2, 2), (1, 1), device_cpu);
            // requires_grad is set on the input, so the block's result keeps a graph back to the
            // pixel values.
            var testInput = torch.tensor(pixels, dtype: torch.float32, device: device_cpu, requires_grad: true);
            testInput = testInput.view(1, 1, 2, 2);
            var result = testBlock.forward(testInput);
        }

        // Layers were created on the CPU, so the whole module is moved once, after registration,
        // when another device was asked for.
        if (device != null && device_cpu != device)
            this.to(device);
    }

    public override Tensor forward(Tensor input)
    {
        // Forward expects a batch of input_channel images; the stem turns them into 32 channels.
        var y_cn1 = _conv_stem.forward(input);


        var y_m1 = _mb_conv1.forward(y_cn1);
        var y_m2 = _mb_conv2.forward(y_m1);
        // Each 2x2 max pool uses stride 2 and halves height and width, rounding down; for example,
        // 64 becomes 32 and 33 becomes 16.
        y_m2 = nn.functional.max_pool2d(y_m2, (2, 2));

        var y_m3 = _mb_conv3.forward(y_m2);
        var y_m4 = _mb_conv4.forward(y_m3);
        y_m4 = nn.functional.max_pool2d(y_m4, (2, 2));

        var y_m5 = _mb_conv5.forward(y_m4);
        var y_m6 = _mb_conv6.forward(y_m5);
        var y_m7 = _mb_conv7.forward(y_m6);
        var y_m8 = _mb_conv8.forward(y_m7);
        var y_m9 = _mb_conv9.forward(y_m8);
        y_m9 = nn.functional.max_pool2d(y_m9, (2, 2));

        var y_m10 = _mb_conv10.forward(y_m9);
        var y_m11 = _mb_conv11.forward(y_m10);
        var y_m12 = _mb_conv12.forward(y_m11);
        y_m12 = nn.functional.max_pool2d(y_m12, (2, 2));

        var y_m13 = _mb_conv13.forward(y_m12);
        var y_m14 = _mb_conv14.forward(y_m13);
        var y_m15 = _mb_conv15.forward(y_m14);
        var y_m16 = _mb_conv16.forward(y_m15);

        // Batch norm over the 384 channels from block 16, then ReLU, before the class convolution.
        y_m16 = nn.functional.relu(_bn_head.forward(y_m16));

        y_m16 = _conv_head.forward(y_m16);
        // The final 8x8 pool needs a map at least 8 pixels on each side. An 8x8 map becomes 1x1,
        // one score per class for each image, while larger maps leave several positions per class.
        y_m16 = nn.functional.max_pool2d(y_m16, (8, 8));

        return y_m16;
    }
}
