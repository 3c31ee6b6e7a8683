/*
 * Converts a tensor to a flat float array on the CPU, optionally applying softmax first.
 */
using System.Runtime.CompilerServices;
using TorchSharp;

namespace SolviTra.Core.TorchSharp.Helpers;

public static class TensorHelper
{
    public static float[] TensorToArray(this torch.Tensor input, bool useSoftMax = true) {
        float[] output;
        if (useSoftMax)
        {
            // Softmax runs over dimension 1, so each slice along it sums to one; for example,
            // logits [0, 0] become [0.5, 0.5].
            var prob = torch.nn.functional.softmax(input, dim: 1);
            output = prob.to_type(torch.float32).to(device: torch.CPU).data<float>().ToArray();
        }
        else
        {
            output = input.to_type(torch.float32).to(device: torch.CPU).data<float>().ToArray();
        }

        return output;
    }
}
