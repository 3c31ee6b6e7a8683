/*
 * Wraps a TorchSharp model, with an optional classifier applied after it, and records the input,
 * label and output sizes used by the shape queries. Code with access to these protected members
 * assigns _model and may assign _classifier; forward chains them in that order, and Load reads
 * weights from a binary stream through the base loader.
 */
using TorchSharp;
using TorchSharp.Modules;
using static TorchSharp.torch;
using static TorchSharp.torch.nn;
using SolviTra.Core.TorchSharp.Helpers;
using SolviTra.Core.TorchSharp.Common;

namespace SolviTra.Core.TorchSharp.Module;

public class ModuleTensor : Module<Tensor, Tensor>, IModule
{
    protected Module<Tensor, Tensor>? _model;
    protected Module<Tensor, Tensor>? _classifier;

    protected List<long> _input_dimensions { get; } = new();
    protected List<long> _output_dimensions { get; } = new();
    protected List<long> _label_dimensions { get; } = new();

    protected ModuleTensor(string name, 
        long input_width, long input_height, long input_channel = 1,
        long class_number = 2,
        torch.Device? device = null) : base(name)
    {
        // Each list stores channel, width and height in that order, matching the Shape
        // constructor; the output list replaces the channel with the class count, so a 28x28 input
        // with 10 classes gives (10, 28, 28).
        _input_dimensions = new List<long> { input_channel, input_width, input_height };
        _label_dimensions = new List<long> { input_channel, input_width, input_height };
        _output_dimensions = new List<long> { class_number, input_width, input_height };
    }

    public Shape InputShape() => new Shape(_input_dimensions[0], _input_dimensions[1], _input_dimensions[2]);


    /// <summary>
    /// Reports a label channel of 1, whatever the first stored entry is.
    /// </summary>
    public Shape LabelShape() => new Shape(1, _label_dimensions[1], _label_dimensions[2]);

    public Shape OutputShape() => new Shape(_output_dimensions[0], _output_dimensions[1], _output_dimensions[2]);

    public int OutputClassNumber
    {
        get { return (int)_output_dimensions[0]; }
    }
    /// <summary>
    /// _model must be assigned before forward is called; the classifier step is skipped when it is
    /// null.
    /// </summary>
    public override Tensor forward(Tensor input) => _classifier is null ? _model!.forward(input) : _classifier.forward(_model!.forward(input));


    /// <summary>
    /// Load the weights from a binary stream.
    /// </summary>
    /// <param name="skip">Skip initialziation for specified layers</param>
    public torch.nn.Module Load(BinaryReader binData, bool strict = true, IList<string>? skip = null, Dictionary<string, bool>? loadedParameters = null)
    {
        return base.load(binData, strict, skip, loadedParameters);
    }
}
