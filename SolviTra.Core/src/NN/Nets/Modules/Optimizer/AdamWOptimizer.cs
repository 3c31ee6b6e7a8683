/*
 * Adapts TorchSharp's AdamW to the project's Optimizer base, forwarding Step, ZeroGradient and
 * StateDictionary to one wrapped AdamW built from the constructor arguments. Unlike the Adam
 * wrapper, its default weight_decay is 0.01, which AdamW applies as decoupled decay. Load reads a
 * binary state stream into the wrapped optimizer.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using TorchSharp.Modules;

namespace SolviTra.Core.NN.Nets.Modules.Optimizer
{
    public class AdamWOptimizer : Optimizer
    {
        private readonly global::TorchSharp.Modules.AdamW _adamW;

        public AdamWOptimizer(IEnumerable<Parameter> parameters, double lr = 1E-3, double beta1 = 0.9,
            double beta2 = 0.999, double eps = 1E-08, double weight_decay = 0.01, bool amsgrad = false, bool maximize = false
        ) : base(parameters, lr, beta1, beta2, eps, weight_decay, amsgrad, maximize)
        {
            _adamW = new AdamW(parameters, lr, beta1, beta2, eps, weight_decay, amsgrad, maximize);
        }

        public override void Load(BinaryReader reader)
        {
            var location = reader.ReadString();
            var numParamGroups = Decode(reader);
            var numStates = Decode(reader);

            var stateDictionary = _adamW.state_dict();

            // A count that differs from the live optimizer's throws ArgumentException before any
            // entry is read.
            if (numParamGroups != stateDictionary.Options.Count())
            {
                throw new ArgumentException("Invalid optimizer state -- different number of parameter groups.");
            }

            if (numStates != stateDictionary.State.Count())
            {
                throw new ArgumentException("Invalid optimizer state -- different number of states.");
            }

            // Entries are read in stream order: all parameter-group options first, then all
            // per-parameter states. The stream must have been written in that same order.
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
            return _adamW.state_dict();
        }

        public override void Step()
        {
            _adamW.step();
        }

        public override void ZeroGradient()
        {
            _adamW.zero_grad();
        }
    }
}
