/*
 * Wraps a TorchSharp image classification network behind INeuralNet. Build or Load creates the
 * module and optimizer, Train runs one optimizer step per minibatch, Validation and Test run the
 * module in eval mode and return softmax scores, and Save and Load go through ModelPackService.
 * Build also fills ShapeMap, and ConvertMinibatches and Test use its input shape to pack
 * pixel-interleaved data into planar batch × channel × height × width float arrays. Validation
 * keeps the last accuracy and per-class IoUs, which GetLastValidationScore reduces to two numbers.
 * Tensors made during a step are freed by a dispose scope, while the module and optimizer are
 * released in Dispose.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Runtime.InteropServices;
using Emgu.CV;
using Emgu.CV.CvEnum;
using Emgu.CV.Structure;
using SolviTra.Core.DeepManager.Core.Infomation;
using SolviTra.Core.DeepManager.Service;
using SolviTra.Core.Image.Helpers;
using SolviTra.Core.Infrastructure.Logging;
using SolviTra.Core.NN.Data;
using SolviTra.Core.NN.Infomation;
using SolviTra.Core.NN.Nets;
using SolviTra.Core.NN.Nets.Common;
using SolviTra.Core.NN.Nets.Modules.Classification;
using SolviTra.Core.NN.Nets.Modules.Optimizer;
using SolviTra.Core.NN.Nets.Modules.Sgmentation.DeepLabV3Plus;
using SolviTra.Core.NN.Nets.Models;
using SolviTra.Core.NN.Services;
using SolviTra.Core.TorchSharp.Common;
using SolviTra.Core.TorchSharp.Helpers;
using SolviTra.Core.TorchSharp.Module;
using static TorchSharp.torch;
using static TorchSharp.torch.nn;

namespace SolviTra.Core.DeepManager.Models
{
    public class ClassificationNet : INeuralNet, IDisposable
    {
        /// <summary>
        /// Filled only by Build, under the input, label and output keys. ConvertMinibatches treats
        /// an empty map as a model that was never built, and Train, Validation and Test read the
        /// input shape from it.
        /// </summary>
        public IDictionary<string, Shape> ShapeMap { get; } = new Dictionary<string, Shape>();

        /// <summary>
        /// Canvas color와 Image label 값 맵
        /// </summary>
        public BiDictionary<System.Drawing.Color, int> ColorMap { get; set; } = new BiDictionary<System.Drawing.Color, int>();

        /// <summary>
        /// 학습을 하지 않는 클래스를 포함해서 학습에 참여하는 클래스의 비율.
        /// 0번째 index부터 클래스의 비율을 나타냄.
        /// 초기화 되어있지 않은 곳은 항상 1.
        /// 예로 labels에는 [0,1,2,3] 값을 갖지만 balance에는 유니크한 3개 의 클래스 총 갯수를 분모로 가짐.
        /// 따라서 [0f, 0.2f, 0.4f, 0.4f] 값을 가짐.
        /// </summary>
        public List<float> ClassBalance { get; set; } = new List<float>();

        /// <summary>
        /// Keys shared by ShapeMap, the raw minibatch arrays and the dictionary Validation returns.
        /// GetResizedImageFromMinibatch also reads the caller's minibatch under the input key.
        /// </summary>
        private readonly string inputKey = "input";
        private readonly string outputKey = "output";
        private readonly string labelKey = "label";

        /// <summary>
        /// Both stay null until Build or Load. While the module is null, Train, Test and Validation
        /// return early, and Save does nothing while either is null.
        /// </summary>
        private Optimizer _optimizer = null;
        private ModuleTensor _module = null;
        /// <summary>
        /// Fixed in the constructor. Every tensor is created on this device, and CreateNetwork
        /// builds the module on it.
        /// </summary>
        private readonly Device _device;
        /// <summary>
        /// Copied from ProjectInfo.ClassCount by Build and passed to the confusion matrix in
        /// Validation. It is zero until Build runs.
        /// </summary>
        private int class_count_ = 0;

        /// <summary>
        /// Scores from the last Validation whose first label was not -1, read later by
        /// GetLastValidationScore.
        /// </summary>
        private float _last_global_accuracy = 0;
        private List<float> _last_ious = new List<float>();
        private bool DisposedValue { get; set; } = false;

        /// <summary>
        /// Creates its own ProjectInfo and ModelPackService. Any device type other than the exact
        /// string "CPU" asks for CUDA and falls back to CPU when CUDA is not available.
        /// </summary>
        public ClassificationNet(string deviceType = "CUDA")
        {
            this.DeviceType = deviceType;
            this.ProjectInfo = new ProjectInfo();
            this.ModelPackService = new ModelPackService(ProjectInfo);

            _device = CPU;

            if (deviceType != "CPU")
            {
                _device = cuda.is_available() ? CUDA : CPU;
            }
        }

        public ClassificationNet(ProjectInfo projectInfo, ModelPackService modelPackService, string deviceType = "CUDA")
        {
            // Sets Torch's thread count to one. The setting applies to the whole process, not just
            // this instance, and the other constructor does not make it.
            set_num_threads(1);

            this.DeviceType = deviceType;

            _device = CPU;

            if (deviceType != "CPU")
            {
                _device = cuda.is_available() ? CUDA : CPU;
            }

            ProjectInfo = projectInfo;
            ModelPackService = modelPackService;
        }

        private ProjectInfo ProjectInfo { get; set; }

        private ModelPackService ModelPackService { get; set; }

        private string DeviceType { get; }

        /// <summary>
        /// Must run before Train, Validation or Test, because they depend on the shapes it stores
        /// in ShapeMap. Calling it again replaces the module, the shapes and the optimizer.
        /// </summary>
        public bool Build()
        {
            this._module = CreateNetwork(ProjectInfo);

            class_count_ = ProjectInfo.ClassCount;

            // All three keys are set again from the new module, so a rebuilt network never keeps
            // shapes from the previous one.
            ShapeMap.Clear();
            ShapeMap[inputKey] = _module.InputShape();
            ShapeMap[labelKey] = _module.LabelShape();
            ShapeMap[outputKey] = _module.OutputShape();

            // The optimizer is made for the new module's parameters, of the project's optimizer
            // type; an unsupported type throws. Load replaces both afterwards.
            _optimizer = ProjectInfo.EOptimizerType switch
            {
                OptimizerType.Adam => new AdamOptimizer(_module.parameters()),
                OptimizerType.AdamW => new AdamWOptimizer(_module.parameters()),
                _ => throw new NotImplementedException()
            };

            return true;
        }

        /// <summary>
        /// Runs one forward pass, backward pass and optimizer step on a single minibatch and
        /// returns its loss. When the module is null or ConvertMinibatches rejects the minibatch,
        /// lossScalar stays 0 and nothing is trained.
        /// </summary>
        public void Train(IDictionary<string, IList<IData>> minibatch, out double lossScalar)
        {
            lossScalar = 0;

            if (_module == null)
            {
                return;
            }

            if (!ConvertMinibatches(minibatch, out IDictionary<string, float[]> rawMinibatch, out int minibatchSize))
            {
                return;
            }

            // Used only when the module has no optimizer yet. Build creates the project's optimizer type instead.
            if (_optimizer == null)
                _optimizer = new AdamOptimizer(_module.parameters());

            _module.train(true);

            // The scope frees every tensor made inside it, including the loss, after its value has
            // been copied into lossScalar as a float.
            using (NewDisposeScope())
            {
                // Gradients accumulate across backward calls in Torch, so they are cleared first
                // and the step uses only this batch's gradients.
                _optimizer.ZeroGradient();

                var gpuInput = tensor(rawMinibatch[inputKey], ScalarType.Float32, _device, true);
                // The flat array becomes N×C×H×W using the stored input shape. Its length must
                // equal N × C × H × W or view throws.
                gpuInput = gpuInput.view(minibatchSize, ShapeMap[inputKey].Channel, ShapeMap[inputKey].Height, ShapeMap[inputKey].Width);

                var gpuOutput = _module.forward(gpuInput);
                // Logits are shaped N×ClassCount×1×1 and labels N×1×1, so cross_entropy sees each
                // sample as a one-pixel map. For example, 8 samples and 5 classes give logits of
                // 8×5×1×1 and labels of 8×1×1.
                gpuOutput = gpuOutput.view(minibatchSize, ProjectInfo.ClassCount, 1, 1);

                var gpuLabels = tensor(rawMinibatch[labelKey], ScalarType.Float32, _device, true);
                gpuLabels = gpuLabels.view(minibatchSize, 1, 1);
                // cross_entropy needs class indices as Int64, so the float labels are converted
                // here.
                gpuLabels = gpuLabels.to(ScalarType.Int64);

                var loss = nn.functional.cross_entropy(gpuOutput, gpuLabels);
                lossScalar = loss.item<float>();

                loss.backward();
                _optimizer.Step();
            }
        }

        /// <summary>
        /// Classifies Mats without labels. Each image is loaded into a SegGrayInputData and packed
        /// in the stored input shape, then the whole list runs as one eval batch. outputs receives
        /// one softmax vector of OutputClassNumber floats per image, in the order of images.
        /// </summary>
        public void Test(List<Mat> images, out List<float[]> outputs)
        {
            outputs = new List<float[]>();

            if (_module == null)
            {
                return;
            }

            // Test packs each image in the input shape Build stored in ShapeMap.
            Shape actualShape = ShapeMap[inputKey];
            long channel = actualShape.Channel;
            long height = actualShape.Height;
            long width = actualShape.Width;

            // Floats per image, for example 3 × 224 × 224 = 150528. Image i starts at i × onePic
            // in rawInputArray.
            long onePic = channel * width * height;
            int picNumber = images.Count;

            var rawInputArray = new float[picNumber * onePic];
            for (int i = 0; i < picNumber; i++)
            {
                SegGrayInputData newData = new SegGrayInputData();
                newData.LoadFromMat(images[i]);

                var rawInput = newData.GetRawData(actualShape);

                // Channel
                for (int ch = 0; ch < actualShape.Channel; ch++)
                {
                    // WxH
                    for (int pixel = 0; pixel < height * width; pixel++)
                    {
                        // Same interleaved-to-planar reordering as ConvertMinibatches. With channel
                        // 1 this is a straight copy of each pixel.
                        rawInputArray[ch * height * width + pixel + i * onePic] = rawInput[pixel * channel + ch];
                    }
                }
            }

            // eval() is set before forward so that layers which act differently in training run in
            // inference mode.
            _module.eval();
            using (NewDisposeScope())
            {
                // Created without requiring gradients, because nothing here calls backward.
                var gpuInput = tensor(rawInputArray, ScalarType.Float32, _device, false);
                gpuInput = gpuInput.view(picNumber, actualShape.Channel, actualShape.Height, actualShape.Width);

                var gpuOutput = _module.forward(gpuInput);

                // Softmax runs over dimension 1, the class dimension, and the result is flattened
                // across the batch, one image after another.
                var output = gpuOutput.softmax(1).data<float>().ToArray();

                var outChannel = _module.OutputClassNumber;
                for (int idx = 0; idx < picNumber; idx++)
                {
                    var arrayOut = new float[_module.OutputClassNumber];

                    // Image idx's scores sit at idx × outChannel. With 4 classes, image 2 copies
                    // output[8] to output[11].
                    Array.Copy(output, outChannel * idx, arrayOut, 0, outChannel);

                    outputs.Add(arrayOut);
                }
            }
        }

        /// <summary>
        /// Evaluates one labelled minibatch. Softmax outputs and labels come back split into one
        /// array per sample under the output and label keys, and the stored accuracy and IoUs are
        /// updated when the first label is not -1.
        /// </summary>
        public void Validation(IDictionary<string, IList<IData>> minibatch, IList<string> tensorNames, out IDictionary<string, IList<float[]>> validOutputs)
        {
            validOutputs = new Dictionary<string, IList<float[]>>();

            // The conversion checks run before the module check. On either failure validOutputs is
            // returned empty.
            if (!ConvertMinibatches(minibatch, out IDictionary<string, float[]> rawMinibatch, out int minibatchSize))
            {
                return;
            }

            if (_module == null)
            {
                return;
            }

            _module.eval();
            using (NewDisposeScope())
            {
                var gpuInput = tensor(rawMinibatch[inputKey], ScalarType.Float32, _device, false);
                gpuInput = gpuInput.view(minibatchSize, ShapeMap[inputKey].Channel, ShapeMap[inputKey].Height, ShapeMap[inputKey].Width);

                var gpuOutput = _module.forward(gpuInput);

                var gpuLabels = tensor(rawMinibatch[labelKey], ScalarType.Float32, _device, false);
                gpuLabels = gpuLabels.view(minibatchSize, 1, 1);
                gpuLabels = gpuLabels.to(ScalarType.Int64);

                // Each key first holds one flat array for the whole batch, which the loop below
                // splits into one array per sample.
                validOutputs[outputKey] = new List<float[]> { gpuOutput.softmax(1).data<float>().ToArray() };
                validOutputs[labelKey] = new List<float[]> { TensorHelper.TensorToArray(gpuLabels, false) };

                // Just-Only 1 batch, Not used subbatch multiple
                if (validOutputs[labelKey].First()[0] != -1)
                {
                    // Only the first sample's label is checked, and when it is -1 the previous
                    // scores are kept. A new matrix is made on every call, so the stored scores
                    // come from this batch alone, with the argmax over classes as the prediction.
                    var cm = new ConfusionMatrix();
                    cm.Reset(_device, class_count_);
                    cm.Update(gpuLabels.flatten(), gpuOutput.argmax(1, false).flatten());

                    cm.Compute(out float globalAccuracy, out List<float> ious);
                    _last_global_accuracy = globalAccuracy;
                    _last_ious = ious;
                }

                foreach (var iter in validOutputs)
                {
                    // Each key must hold exactly one array, which the two assignments above always
                    // give.
                    if (iter.Value.Count != 1) throw new Exception("Value가 1개일 때만 작동");

                    IList<float[]> samples = new List<float[]>();

                    // Per-sample length. With 4 samples and 3 classes, the 12 output floats split
                    // into arrays of 3, and the 4 labels split into arrays of 1.
                    var wh = iter.Value[0].Length / minibatchSize;
                    for (int i = 0; i < minibatchSize; i++)
                    {
                        var oneOutput = new float[wh];
                        Array.Copy(iter.Value[0], wh * i, oneOutput, 0, wh);
                        samples.Add(oneOutput);
                    }

                    validOutputs[iter.Key] = samples;
                }
            }
        }

        /// <summary>
        /// Checks a minibatch and flattens it into the input and label float arrays that Train and
        /// Validation turn into tensors. It logs and returns false when Build has not run, the
        /// minibatch has no entries, the first entry is empty, or the entries differ in count.
        /// </summary>
        private bool ConvertMinibatches(IDictionary<string, IList<IData>> minibatch, out IDictionary<string, float[]> rawMinibatch, out int minibatchSize)
        {
            rawMinibatch = new Dictionary<string, float[]>();

            minibatchSize = 0;

            if (ShapeMap.Count == 0)
            {
                LogHelper.Error("신경망 모델을 빌드하지 않았음");
                return false;
            }

            if (minibatch.Count == 0)
            {
                LogHelper.Error("미니배치가 비어있음");
                return false;
            }

            // The first entry's count sets the batch size, and every other entry must match it.
            minibatchSize = minibatch.Values.First().Count;

            if (minibatchSize == 0)
            {
                LogHelper.Error("BatchSize가 0인 데이터 있음");
                return false;
            }

            foreach (var iter in minibatch)
            {
                if (minibatchSize != iter.Value.Count)
                {
                    LogHelper.Error("BatchSize가 서로 다른 데이터 있음");
                    return false;
                }
            }

            // Only the first entry's items are read, for both the image and the label. The other
            // entries are only count-checked.
            var firstEntry = minibatch.First();

            var actualShape = ShapeMap[inputKey];

            var onePic = actualShape.Channel * actualShape.Height * actualShape.Width;
            var allPicArray = new float[minibatchSize * onePic];
            var labelArray = new float[minibatchSize];

            for (int i = 0; i < minibatchSize; i++)
            {
                IData orignalData = firstEntry.Value[i];

                // Any item that is not a SegGrayInputData throws a plain Exception and stops the
                // conversion.
                if (orignalData is not SegGrayInputData specificData) throw new Exception();

                // The label is the Class of the item's first LabelInfo. First throws if the list
                // is empty, and the value is stored as a float until Train and Validation convert
                // it to Int64.
                labelArray[i] = specificData.ImageInfo.LabelInfos.First().Class;

                var rawInput = orignalData.GetRawData(actualShape);

                // Channel
                for (int ch = 0; ch < actualShape.Channel; ch++)
                {
                    // WxH
                    for (int pixel = 0; pixel < actualShape.Height * actualShape.Width; pixel++)
                    {
                        // Source index pixel × C + ch, in pixel-interleaved order, goes to planar
                        // index ch × H × W + pixel within sample i. For example, with C=3, H=W=2,
                        // sample 1, ch 2 and pixel 3, rawInput[11] is read and
                        // allPicArray[2×4+3+12=23] is written.
                        allPicArray[ch * actualShape.Height * actualShape.Width + pixel + i * onePic] = rawInput[pixel * actualShape.Channel + ch];
                    }
                }
            }

            rawMinibatch[inputKey] = allPicArray;
            rawMinibatch[labelKey] = labelArray;

            return true;
        }

        /// <summary>
        /// Both values are 0 until a Validation has run with a first label other than -1.
        /// </summary>
        public void GetLastValidationScore(out float globalAccuracy, out float intersectionOverUnions)
        {
            intersectionOverUnions = 0;

            globalAccuracy = _last_global_accuracy;

            // NaN or infinite IoUs, such as those of classes absent from the batch, are skipped.
            // The result is the mean IoU of the other classes, a fraction like the segmentation
            // net's (the backup file name shows it as a percentage).
            var count = 0;
            // For example, IoUs [0.5, NaN, 0.7] give (0.5 + 0.7) / 2 = 0.6. With no finite values
            // the result stays 0.
            foreach (var iou in _last_ious)
            {
                if (!float.IsNaN(iou) && !float.IsInfinity(iou))
                {
                    intersectionOverUnions += iou;
                    count++;
                }
            }
            if (count > 0) intersectionOverUnions /= count;
        }

        public void Inference(IDictionary<string, IList<IData>> minibatch, out IDictionary<string, IList<float[]>> inferenceOutputs)
        {
            inferenceOutputs = new Dictionary<string, IList<float[]>>();
        }

        /// <summary>
        /// Writes module and optimizer together through ModelPackService, so nothing is saved until
        /// Build or Load has set both.
        /// </summary>
        public void Save(string filePath)
        {
            if (_module == null || _optimizer == null)
            {
                return;
            }

            this.ModelPackService.PackSave(_module, _optimizer, filePath);
        }

        public void Clear()
        {
        }

        /// <summary>
        /// Replaces the module and optimizer with the unpacked ones and returns false if either
        /// comes back null, leaving modelClassInfo empty. ShapeMap and class_count_ are not
        /// touched, so Train, Validation and Test keep the shapes from the last Build.
        /// </summary>
        public bool Load(string filePath, out Dictionary<string, List<string>> modelClassInfo, bool modelWarmingUp = true)
        {
            modelClassInfo = new Dictionary<string, List<string>>();

            Dictionary<string, List<string>> loadedClassInfo = null;

            this.ModelPackService.UnPackLoad(out _module, out _optimizer, filePath, out loadedClassInfo, DeviceType);

            if (_module == null || _optimizer == null)
            {
                return false;
            }

            if (modelWarmingUp == true)
            {
                // A WarmingUpService is constructed for the device type only when modelWarmingUp
                // is true, and the instance is not kept.
                new WarmingUpService(DeviceType);
            }

            modelClassInfo = loadedClassInfo;

            return true;
        }

        /// <summary>
        /// Maps ProjectInfo.ModelType to a network sized for the project's input width, height,
        /// channels and ClassCount outputs, built on this instance's device. An unknown name throws
        /// NotImplementedException before any network is made.
        /// </summary>
        public ModuleTensor CreateNetwork(ProjectInfo projectInfo)
        {
            var netType = projectInfo.ModelType switch
            {
                "SampleNet" => NetType.ClassificationSample,
                "MobileNetV1" => NetType.MobileNetV1,
                "MobileNetV2" => NetType.MobileNetV2,
                "MobileNetV3" => NetType.MobileNetV3,
                "ResNet" => NetType.ResNet,
                "AlexNet" => NetType.AlexNet,
                "DeepLabV3Plus" => NetType.DeepLabV3Plus,
                _ => NetType.Invalid
            };

            if (netType == NetType.Invalid) { throw new NotImplementedException("확인되지 않은 모델 타입임."); }

            var inputWidth = projectInfo.InputWidth;
            var inputHeight = projectInfo.InputHeight;
            var inputChannel = projectInfo.ImageChannel;

            var outputChannel = projectInfo.ClassCount;

            // ResNet is always built with the R050 layer type, and DeepLabV3Plus is built as
            // Modeling with a ResNet101 backbone.
            return netType switch
            {
                NetType.ClassificationSample => new SampleNet("SampleNet", inputWidth, inputHeight, inputChannel, outputChannel, _device),
                NetType.MobileNetV1 => new MobileNetV1("MobileNetV1", inputWidth, inputHeight, inputChannel, outputChannel, device: _device),
                NetType.MobileNetV2 => new MobileNetV2("MobileNetV2", inputWidth, inputHeight, inputChannel, outputChannel, device: _device),
                NetType.MobileNetV3 => new MobileNetV3("MobileNetV3", inputWidth, inputHeight, inputChannel, outputChannel, device: _device),
                NetType.ResNet => new ResNet(ResNet.LayerType.R050, inputWidth, inputHeight, inputChannel, outputChannel, device: _device),
                NetType.AlexNet => new AlexNet("AlexNet", inputWidth, inputHeight, inputChannel, outputChannel, device: _device),
                NetType.DeepLabV3Plus => new Modeling("Segmentation", inputWidth, inputHeight, inputChannel, backboneName: "ResNet101", outputChannel, 16, device: _device),
                _ => throw new Exception()
            };
        }

        /// <summary>
        /// Returns an image for display. Without items under key it gives an empty Mat. For any key
        /// other than the label key it gives the first input item's resized image. For the label
        /// key it gives a solid image in the color of that item's first label class. A first item
        /// that is not ImageData also gives an empty Mat.
        /// </summary>
        public Mat GetResizedImageFromMinibatch(IDictionary<string, IList<IData>> minibatch, string key)
        {
            var image = new Mat();

            if (minibatch.ContainsKey(key) == false || minibatch[key] == null || minibatch[key].Count == 0)
            {
                return new Mat();
            }

            var orignalData = minibatch[inputKey].First();

            if (orignalData is ImageData specificData)
            {
                if (key == labelKey)
                {
                    var color = ClassInfoList.i2Color[specificData.ImageInfo.LabelInfos.First().Class];

                    // A three-channel buffer of the resized image's size, whatever its channel
                    // count, that SetTo fills.
                    image = new Mat(specificData.ResizedImage.Size, DepthType.Cv8U, 3);
                    // The scalar is given in B, G, R order to match the Mat's byte order, so every
                    // pixel gets the class color.
                    image.SetTo(new MCvScalar(color.B, color.G, color.R));
                    image.ConvertTo(image, DepthType.Cv8U);

                    return image;
                }

                return specificData.ResizedImage;
            }

            return new Mat();
        }

        /// <summary>
        /// Produces a three-channel image and a class map of height × width. Each pixel is colored
        /// from ClassInfoList.i2Color by the index k, below channel, with the largest value. The
        /// colorMap parameter is not read.
        /// </summary>
        public Mat ProbabilityMapToMat(float[] raw, int channel, int height, int width, BiDictionary<Color, int> colorMap, out int[] classMap)
        {
            var rgb = new byte[height * width * 3];
            classMap = new int[height * width];

            // width x height
            for (int i = 0, j = 0; i < classMap.Length; i++, j += 3)
            {
                var maxIndex = -1;
                var maxValue = float.MinValue;

                for (int k = 0; k < channel; k++)
                {
                    var curValue = raw[k];

                    if (curValue > maxValue)
                    {
                        maxValue = curValue;
                        maxIndex = k;
                    }
                }

                // maxIndex stays -1 when channel is 0 or no value is greater than float.MinValue,
                // for example when all are NaN, and class 0 is then used.
                if (maxIndex == -1)
                {
                    maxIndex = 0;
                }

                var color = ClassInfoList.i2Color[maxIndex];

                // Pixel i takes bytes j to j+2, with j = 3i, in B, G, R order for ByteArrayToMat
                // with three channels.
                rgb[j] = color.B;
                rgb[j + 1] = color.G;
                rgb[j + 2] = color.R;

                classMap[i] = maxIndex;
            }

            return MatHelper.ByteArrayToMat(rgb, width, height, 3);
        }

        /// <summary>
        /// Runs its body once, and later calls see DisposedValue and do nothing. With disposing
        /// false, nothing is released and the object is only marked as disposed.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (!DisposedValue)
            {
                if (disposing)
                {
                    // The optimizer and the network module with its tensors are released here.
                    _optimizer?.Dispose();
                    _module?.Dispose();
                }

                DisposedValue = true;
            }
        }

        /// <summary>
        /// Releases managed resources through Dispose(true), then tells the GC not to call a
        /// finalizer for this object.
        /// </summary>
        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }
    }
}
