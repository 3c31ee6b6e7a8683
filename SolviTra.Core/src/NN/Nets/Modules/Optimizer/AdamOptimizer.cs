/*
 * Adapts TorchSharp's Adam to the project's Optimizer base. Stepping, gradient clearing and state
 * access all go to one wrapped Adam instance, built from the same parameters and hyperparameters.
 * Load restores that instance's state from a binary stream, first checking the group and state
 * counts against the live optimizer before it reads any entry.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using TorchSharp.Modules;

namespace SolviTra.Core.NN.Nets.Modules.Optimizer
{
    public class AdamOptimizer : Optimizer
    {
        private readonly global::TorchSharp.Modules.Adam _adam;

        public AdamOptimizer(IEnumerable<Parameter> parameters, double lr = 1E-3, double beta1 = 0.9,
            double beta2 = 0.999, double eps = 1E-08, double weight_decay = 0.0, bool amsgrad = false, bool maximize = false
            ) : base(parameters, lr, beta1, beta2, eps, weight_decay, amsgrad, maximize)
        {
            _adam = new Adam(parameters, lr, beta1, beta2, eps, weight_decay, amsgrad, maximize);
        }

        public override void Load(BinaryReader reader)
        {
            // Consumes the leading string so the reader is positioned at the two variable-length
            // counts.
            var location = reader.ReadString();
            var numParamGroups = Decode(reader);
            var numStates = Decode(reader);

            var stateDictionary = _adam.state_dict();

            // Both checks run before any entry is read, so a mismatched stream throws without
            // loading partial state. The reader has still advanced past the header.
            if (numParamGroups != stateDictionary.Options.Count())
            {
                throw new ArgumentException("Invalid optimizer state -- different number of parameter groups.");
            }

            if (numStates != stateDictionary.State.Count())
            {
                throw new ArgumentException("Invalid optimizer state -- different number of states.");
            }

            for (var i = 0; i < numParamGroups; i++)
            {
                stateDictionary.Options[i].LoadStateDict(reader);
            }

            for (var i = 0; i < numStates; i++)
            {
                stateDictionary.State[i].LoadStateDict(reader);
            }
        }

        public override StateDictionary StateDictionary()
        {
            return _adam.state_dict();
        }

        public override void Step()
        {
            _adam.step();
        }

        public override void ZeroGradient()
        {
            _adam.zero_grad();
        }
    }
}
