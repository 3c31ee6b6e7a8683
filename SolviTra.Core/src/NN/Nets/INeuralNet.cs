/*
 * A trainable network. Build prepares it. Train, Validation and Inference take minibatches that
 * map a tensor name to a list of IData samples. Validation and Inference return float outputs
 * keyed the same way, and GetLastValidationScore reports accuracy and IoU from the last
 * validation. Save and Load write and read the model; Load also returns class information read
 * from the model.
 */
using SolviTra.Core.TorchSharp.Common;
using SolviTra.Core.NN.Nets.Common;
using Emgu.CV;
using System.Drawing;
using static TorchSharp.torch.optim;
using SolviTra.Core.NN.Data;

namespace SolviTra.Core.NN.Nets
{
    public interface INeuralNet
    {
        IDictionary<string, Shape> ShapeMap { get; }

        BiDictionary<Color, int> ColorMap { get; }

        List<float> ClassBalance { get; set; }

        bool Build();

        /// <summary>
        /// loss is returned through an out parameter for this single step.
        /// </summary>
        void Train(IDictionary<string, IList<IData>> minibatch, out double loss);
        void Validation(IDictionary<string, IList<IData>> minibatch, IList<string> tensorNames, out IDictionary<string, IList<float[]>> validOutputs);
        /// <summary>
        /// A net implements the form that fits its output: class scores per image, or one result
        /// image per image. The other form is not supported.
        /// </summary>
        void Test(List<Mat> images, out List<float[]> outputs) => throw new NotSupportedException();
        void Test(List<Mat> images, out List<Mat> outputs) => throw new NotSupportedException();
        void Inference(IDictionary<string, IList<IData>> minibatch, out IDictionary<string, IList<float[]>> inferenceOutputs);

        void GetLastValidationScore(out float globalAccuracy, out float intersectionOverUnions);
        Mat GetResizedImageFromMinibatch(IDictionary<string, IList<IData>> minibatch, string key);
        /// <summary>
        /// Also returns, through classMap, a class index array alongside the rendered Mat.
        /// </summary>
        Mat ProbabilityMapToMat(float[] raw, int channel, int height, int width, BiDictionary<Color, int> colorMap, out int[] classMap);

        void Save(string filePath);

        bool Load(string filePath, out Dictionary<string, List<string>> modelClassInfos, bool modelWarmingUp = true);
        void Clear();
    }
}
