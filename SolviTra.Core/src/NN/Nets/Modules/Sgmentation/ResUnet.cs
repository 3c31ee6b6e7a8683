/*
 * Builds and runs a U-shaped segmentation network in TorchSharp. The encoder is a stem convolution
 * and sixteen ResBlocks with five max-pool steps. The decoder has five transposed-convolution
 * stages, and four of them are resized and concatenated with saved encoder outputs. The
 * constructor creates every layer on the CPU, registers them, and then moves the module to the
 * requested device. forward passes one tensor down the encoder and keeps four intermediate tensors
 * as skips. It then climbs back up, resizes to the input height and width, and maps 16 channels to
 * class_number output channels.
 */
#region using

using SolviTra.Core.NN.Helpers.TorchSharpHelpers;
using SolviTra.Core.TorchSharp.Module;

using TorchSharp;
using static TorchSharp.torch;
using Sequential = TorchSharp.Modules.Sequential;

#endregion

namespace SolviTra.Core.NN.Nets.Modules.Sgmentation;

/// <summary>
/// The name, input size, channel count and class count go to ModuleTensor; forward later reads the
/// height and width back through InputShape().
/// </summary>
public class ResUNet : ModuleTensor
{
	/// <summary>
	/// _conv_stem and _res_block01 to _res_block16 form the encoder; channel counts grow from 32
	/// through 16, 24, 40, 80, 112 and 192 to 320.
	/// </summary>
	private readonly Conv2D        _conv_stem;
	private readonly ResBlock      _res_block01;
	private readonly ResBlock      _res_block02;
	private readonly ResBlock      _res_block03;
	private readonly ResBlock      _res_block04;
	private readonly ResBlock      _res_block05;
	private readonly ResBlock      _res_block06;
	private readonly ResBlock      _res_block07;
	private readonly ResBlock      _res_block08;
	private readonly ResBlock      _res_block09;
	private readonly ResBlock      _res_block10;
	private readonly ResBlock      _res_block11;
	private readonly ResBlock      _res_block12;
	private readonly ResBlock      _res_block13;
	private readonly ResBlock      _res_block14;
	private readonly ResBlock      _res_block15;
	private readonly ResBlock      _res_block16;
	/// <summary>
	/// The decoder has one upsampler, one ResBlock and one Sequential per stage, numbered 1 to 5
	/// from the deepest stage outward.
	/// </summary>
	private readonly ConvTranspose2D _conv_up1;
	private readonly ConvTranspose2D _conv_up2;
	private readonly ConvTranspose2D _conv_up3;
	private readonly ConvTranspose2D _conv_up4;
	private readonly ConvTranspose2D _conv_up5;
	private readonly ResBlock      _conv_up_seq1;
	private readonly ResBlock      _conv_up_seq2;
	private readonly ResBlock      _conv_up_seq3;
	private readonly ResBlock      _conv_up_seq4;
	private readonly ResBlock      _conv_up_seq5;
	private readonly Sequential    _conv_seq1;
	private readonly Sequential    _conv_seq2;
	private readonly Sequential    _conv_seq3;
	private readonly Sequential    _conv_seq4;
	private readonly Sequential    _conv_seq5;
	/// <summary>
	/// The head applies batch norm and ReLU over 16 channels, then a convolution to class_number
	/// channels.
	/// </summary>
	private readonly BatchNorm2D   _bn_head;
	private readonly Conv2D        _conv_head;

	public ResUNet(string  name, 
		           long    input_width, 
		           long    input_height, 
		           long    input_channel = 1, 
		           long    class_number  = 2, 
		           torch.Device? device  = null)
		: base(name, input_width, input_height, input_channel, class_number)
	{
		// Every layer is built on the CPU first, and the module is moved afterwards, so all
		// construction calls share this one device.
		var device_ = CPU;
		_conv_stem   = new Conv2D("_conv_stem", input_channel, 32, device: device_);

		_res_block01 = new ResBlock("_res_block01", 32, 16, 8, (1, 1), (1, 1), device_);
		_res_block02 = new ResBlock("_res_block02", 16, 24, 6, (1, 1), (1, 1), device_);
		_res_block03 = new ResBlock("_res_block03", 24, 24, 6, (1, 1), (1, 1), device_);
		_res_block04 = new ResBlock("_res_block04", 24, 40, 10, (1, 1), (1, 1), device_);
		_res_block05 = new ResBlock("_res_block05", 40, 40, 10, (1, 1), (1, 1), device_);
		_res_block06 = new ResBlock("_res_block06", 40, 80, 20, (1, 1), (1, 1), device_);
		_res_block07 = new ResBlock("_res_block07", 80, 80, 20, (1, 1), (1, 1), device_);
		_res_block08 = new ResBlock("_res_block08", 80, 80, 20, (1, 1), (1, 1), device_);
		_res_block09 = new ResBlock("_res_block09", 80, 112, 28, (1, 1), (1, 1), device_);
		_res_block10 = new ResBlock("_res_block10", 112, 112, 28, (1, 1), (1, 1), device_);
		_res_block11 = new ResBlock("_res_block11", 112, 112, 28, (1, 1), (1, 1), device_);
		_res_block12 = new ResBlock("_res_block12", 112, 192, 48, (1, 1), (1, 1), device_);
		_res_block13 = new ResBlock("_res_block13", 192, 192, 48, (1, 1), (1, 1), device_);
		_res_block14 = new ResBlock("_res_block14", 192, 192, 48, (1, 1), (1, 1), device_);
		_res_block15 = new ResBlock("_res_block15", 192, 192, 48, (1, 1), (1, 1), device_);
		_res_block16 = new ResBlock("_res_block16", 192, 320, 80, (1, 1), (1, 1), device_);

		_conv_up1 = new ConvTranspose2D("_conv_up1", 320, 320, kernelSize: 4, stride: 2, padding: 1, device: device_);
		// The input width 432 is the 320 upsampled channels plus the 112 channels of the
		// res_block_3 skip concatenated in forward.
		_conv_up_seq1 = new ResBlock("_conv_up_seq1", 432, 256, 108, (3, 3), (1, 1), device_);
		_conv_seq1 = create_conv_sequence("_conv_seq1", 256, 256, device_);

		_conv_up2 = new ConvTranspose2D("_conv_up2", 256, 256, kernelSize: 4, stride: 2, padding: 1, device: device_);
		// 296 = 256 upsampled channels + 40 channels from the res_block_2 skip (output of
		// _res_block04).
		_conv_up_seq2 = new ResBlock("_conv_up_seq2", 296, 128, 74, (3, 3), (1, 1), device_);
		_conv_seq2 = create_conv_sequence("_conv_seq2", 128, 128, device_);

		_conv_up3 = new ConvTranspose2D("_conv_up3", 128, 128, kernelSize: 4, stride: 2, padding: 1, device: device_);
		// 152 = 128 upsampled channels + 24 channels from the res_block_1 skip (output of
		// _res_block02).
		_conv_up_seq3 = new ResBlock("_conv_up_seq3", 152, 64, 38, (3, 3), (1, 1), device_);
		_conv_seq3 = create_conv_sequence("_conv_seq3", 64, 64, device_);

		_conv_up4 = new ConvTranspose2D("conv_up4_", 64, 64, kernelSize: 4, stride: 2, padding: 1, device: device_);
		// 96 = 64 upsampled channels + 32 channels from the stem skip.
		_conv_up_seq4 = new ResBlock("conv_up_seq4_", 96, 32, 24, (3, 3), (1, 1), device_);
		_conv_seq4 = create_conv_sequence("conv_seq4_", 32, 32, device_);

		_conv_up5 = new ConvTranspose2D("_conv_up5", 32, 32, kernelSize: 4, stride: 2, padding: 1, device: device_);
		// The last stage has no concatenation, so this block takes only the 32 channels from
		// _conv_up5.
		_conv_up_seq5 = new ResBlock("_conv_up_seq5", 32, 16, 8, (3, 3), (1, 1), device_);
		_conv_seq5 = create_conv_sequence("_conv_seq5", 16, 16, device_);

		_bn_head = new BatchNorm2D("_bn_head", 16, device: device_);
		_conv_head = new Conv2D("_conv_head", 16, class_number, device: device_);

		// Registration runs before the move below, so all submodule fields are known to the module
		// when to is called.
		RegisterComponents();

		if (device is not null)
		{
			// A move happens only when the given device is a different object from the CPU
			// instance used above; a null device leaves everything on the CPU.
			if(!ReferenceEquals(device_, device))
				this.to(device);
		}
	}

	/// <summary>
	/// caller prefixes the two convolution names so that each stage's layers stay distinct.
	/// Dropout2d zeroes whole channels with probability 0.1 in training mode only.
	/// </summary>
	private Sequential create_conv_sequence(string caller, long input_channel, long output_channel, torch.Device device)
	{
		return torch.nn.Sequential(new Conv2D(caller + "conv1", input_channel, output_channel, device: device)
		                          ,torch.nn.ReLU()
		                          ,new Conv2D(caller + "conv2", output_channel, output_channel, device: device)
		                          ,torch.nn.ReLU()
		                          ,torch.nn.Dropout2d(p: 0.1));
	}

	public override torch.Tensor forward(torch.Tensor input)
	{
		var conv_stem_0 = _conv_stem.forward(input);
		// ceil_mode rounds odd sizes up, so a 101-pixel side pools to 51 rather than 50; the four
		// later pools round down.
		conv_stem_0 = torch.nn.functional.max_pool2d(conv_stem_0, kernel_size: (2, 2), ceil_mode: true);
		var res_block_1   = _res_block01.forward(conv_stem_0);
		res_block_1 = _res_block02.forward(res_block_1);
		res_block_1 = torch.nn.functional.max_pool2d(res_block_1, kernel_size: (2, 2));

		var res_block_2 = _res_block03.forward(res_block_1);
		res_block_2 = _res_block04.forward(res_block_2);
		res_block_2 = torch.nn.functional.max_pool2d(res_block_2, kernel_size: (2, 2));

		var res_block_3 = _res_block05.forward(res_block_2);
		res_block_3 = _res_block06.forward(res_block_3);
		res_block_3 = torch.nn.functional.max_pool2d(res_block_3, kernel_size: (2, 2));

		// These four blocks run at the same resolution after the third pool. res_block_3 ends as
		// _res_block10's 112-channel output, and that output is the skip used at the first decoder
		// stage.
		res_block_3 = _res_block07.forward(res_block_3);
		res_block_3 = _res_block08.forward(res_block_3);
		res_block_3 = _res_block09.forward(res_block_3);
		res_block_3 = _res_block10.forward(res_block_3);

		var res_block_4 = _res_block11.forward(res_block_3);
		res_block_4 = _res_block12.forward(res_block_4);
		res_block_4 = torch.nn.functional.max_pool2d(res_block_4, kernel_size: (2, 2));

		res_block_4 = _res_block13.forward(res_block_4);
		res_block_4 = _res_block14.forward(res_block_4);
		res_block_4 = _res_block15.forward(res_block_4);
		res_block_4 = _res_block16.forward(res_block_4);

		var conv_up_1 = _conv_up1.forward(res_block_4);
		// Each stage resizes the upsampled map to the skip's exact height and width. Without this,
		// torch.cat on dimension 1 fails whenever pooling has rounded sizes and the spatial
		// dimensions differ.
		conv_up_1 = torch.nn.functional.interpolate(conv_up_1, size: res_block_3.shape[2..], mode: InterpolationMode.Bilinear, align_corners: true);
		conv_up_1 = torch.cat([conv_up_1, res_block_3], 1);
		conv_up_1 = _conv_up_seq1.forward(conv_up_1);
		conv_up_1 = _conv_seq1.forward(conv_up_1);

		var conv_up_2 = _conv_up2.forward(conv_up_1);
		conv_up_2 = torch.nn.functional.interpolate(conv_up_2, size: res_block_2.shape[2..], mode: InterpolationMode.Bilinear, align_corners: true);
		conv_up_2 = torch.cat([conv_up_2, res_block_2], 1);
		conv_up_2 = _conv_up_seq2.forward(conv_up_2);
		conv_up_2 = _conv_seq2.forward(conv_up_2);

		var conv_up_3 = _conv_up3.forward(conv_up_2);
		conv_up_3 = torch.nn.functional.interpolate(conv_up_3, size: res_block_1.shape[2..], mode: InterpolationMode.Bilinear, align_corners: true);
		conv_up_3 = torch.cat([conv_up_3, res_block_1], 1);
		conv_up_3 = _conv_up_seq3.forward(conv_up_3);
		conv_up_3 = _conv_seq3.forward(conv_up_3);

		var conv_up_4 = _conv_up4.forward(conv_up_3);
		conv_up_4 = torch.nn.functional.interpolate(conv_up_4, size: conv_stem_0.shape[2..], mode: InterpolationMode.Bilinear, align_corners: true);
		conv_up_4 = torch.cat([conv_up_4, conv_stem_0], 1);
		conv_up_4 = _conv_up_seq4.forward(conv_up_4);
		conv_up_4 = _conv_seq4.forward(conv_up_4);

		// The stem was pooled once before any skip was taken, so this fifth upsampling has no skip
		// partner and goes straight into _conv_up_seq5.
		var conv_up_5 = _conv_up5.forward(conv_up_4);

		conv_up_5 = _conv_up_seq5.forward(conv_up_5);
		conv_up_5 = _conv_seq5.forward(conv_up_5);
		conv_up_5 = torch.nn.functional.relu(_bn_head.forward(conv_up_5));
		// Resizing to the shape from InputShape(), rather than to the incoming tensor, fixes the
		// output size to what the module was constructed with.
		conv_up_5 = torch.nn.functional.interpolate(conv_up_5, size: [InputShape().Height, InputShape().Width], mode: InterpolationMode.Bilinear, align_corners: true);
		// No softmax or sigmoid is applied, so the result holds raw per-class scores of shape
		// batch × class_number × height × width.
		conv_up_5 = _conv_head.forward(conv_up_5);

		return conv_up_5;
	}
}
