/*
 * Feeds samples in minibatches. Setup takes dataset descriptions, a buffer size and the random and
 * class-balance options. Run starts loading, which LoadingTask tracks. NextMinibatch returns
 * samples grouped by tensor name.
 */
using SolviTra.Core.DeepManager.Core.Infomation;
using SolviTra.Core.NN.Nets.Common;
using SolviTra.Core.TorchSharp.Common;
using static TorchSharp.torch.optim;

namespace SolviTra.Core.NN.Trainer
{
    /// <summary>
    /// Identifies which split a feeder serves; Invalid is the default value.
    /// </summary>
    public enum FeederType
    {
        Invalid,
        TrainSet,
        TestSet,
        ValidSet,
        BackTrainSet,
        BackTestSet,
        BackValidSet,
        ComTestSet,
    }


    public interface IFeeder
    {
        FeederType FeederType { get; set; }
        ProjectInfo ProjectInfo { get; set; }
        Task LoadingTask { get; set; }

        void Setup(IEnumerable<DataSetDescription> dataSetDescriptions, int bufferSize, bool randomBatchMode = true, bool classBallanceMode = true);
        void Run();

        IDictionary<string, IList<IData>> NextMinibatch(int minibatchCount);
    }
}
