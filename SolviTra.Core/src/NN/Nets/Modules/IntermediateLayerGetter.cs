using System.Collections.Generic;
using TorchSharp;
using static TorchSharp.torch.nn;

namespace SolviTra.Core.NN.Nets.Modules
{
    /// <summary>
    /// Runs a model's named submodules one after another and collects the outputs of selected
    /// layers, keyed by the names given in returnLayers.
    /// </summary>
    public class IntermediateLayerGetter : torch.nn.Module<torch.Tensor, torch.Tensor>
    {
        private Dictionary<string, string> _returnLayers = new Dictionary<string, string>();
        private global::TorchSharp.Utils.OrderedDict<string, torch.nn.Module> _layers = new global::TorchSharp.Utils.OrderedDict<string, torch.nn.Module>();

        public IntermediateLayerGetter(string caller, torch.nn.Module<torch.Tensor, torch.Tensor> model, Dictionary<string, string> returnLayers)
            : base(caller)
        {
            _returnLayers = returnLayers;
            this.RegisterComponents();

            int layersToFind = 0;
            // Direct children are stored in registration order, which must be the model's forward
            // order, and the loop stops once every requested layer has been seen. Layers after the
            // last requested one, such as a classification head, are never kept or run. Each kept
            // layer is registered here so its parameters are trained, saved and moved.
            foreach (var (layerName, module) in model.named_children())
            {
                _layers[layerName] = module;
                register_module(layerName, module);

                if (_returnLayers.ContainsKey(layerName))
                {
                    layersToFind++;
                }

                // A name that never occurs means the loop simply ends, and that output is missing
                // from Forward's result.
                if (returnLayers.Count == layersToFind)
                {
                    break;
                }
            }
        }

        /// <summary>
        /// Each stored module is cast to a tensor-to-tensor module and fed the previous module's
        /// output. This chaining relies on the stored sequence forming a straight pipeline.
        /// </summary>
        public Dictionary<string, torch.Tensor> Forward(torch.Tensor input)
        {
            var output = new Dictionary<string, torch.Tensor>();
            torch.Tensor x = input;

            foreach (var (layerName, module) in _layers)
            {
                x = ((torch.nn.Module<torch.Tensor, torch.Tensor>)module).forward(x);

                if (_returnLayers.ContainsKey(layerName))
                {
                    var outName = _returnLayers[layerName];
                    output[outName] = x;
                }
            }
            return output;
        }

        /// <summary>
        /// The single-tensor forward cannot return several named features, so callers must use
        /// Forward instead.
        /// </summary>
        public override torch.Tensor forward(torch.Tensor input)
        {
            throw new System.NotSupportedException("Use Forward to get the intermediate layer outputs.");
        }
    }
}
