/*
 * Exposes the input, label and output shapes a model works with.
 */
using SolviTra.Core.TorchSharp.Common;

namespace SolviTra.Core.TorchSharp.Module;

public interface IModule
{
    Shape InputShape();
    Shape LabelShape();
    Shape OutputShape();
}
