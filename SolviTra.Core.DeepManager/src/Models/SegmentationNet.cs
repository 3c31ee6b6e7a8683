/*
 * Wraps a TorchSharp segmentation network for training, validation and tiled testing. Build
 * creates the module and its optimizer from ProjectInfo and records the input, label and output
 * shapes in ShapeMap. Train and Validation use those shapes through ConvertMinibatches to turn
 * interleaved pixel data into channel-planar float batches. Validation also keeps the global
 * accuracy and per-class IoUs of its latest call for GetLastValidationScore. Load restores the
 * module, the optimizer, ColorMap and the ROI and tile size, and Test then uses them to crop,
 * resize, predict and paste a colour mask back over the original image size.
 */
using Emgu.CV;
using Emgu.CV.CvEnum;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Runtime.Versioning;
using TorchSharp;
using SolviTra.Core.DeepManager.Core.Infomation;
using SolviTra.Core.DeepManager.Service;
using SolviTra.Core.Image.Helpers;
using SolviTra.Core.Infrastructure.Logging;
using SolviTra.Core.NN.Data;
using SolviTra.Core.NN.Helpers;
using SolviTra.Core.NN.Infomation;
using SolviTra.Core.NN.Nets;
using SolviTra.Core.NN.Nets.Common;
using SolviTra.Core.NN.Nets.Models;
using SolviTra.Core.NN.Nets.Modules.Optimizer;
using SolviTra.Core.NN.Nets.Modules.Sgmentation;
using SolviTra.Core.NN.Services;
using SolviTra.Core.TorchSharp.Common;
using SolviTra.Core.TorchSharp.Helpers;
using SolviTra.Core.TorchSharp.Module;

#nullable enable
namespace SolviTra.Core.DeepManager.Models
{
    public class SegmentationNet : INeuralNet
    {
        /// <summary>
        /// These keys tie together ShapeMap, the incoming minibatch dictionaries and the returned
        /// output dictionaries. Every minibatch key must exist in ShapeMap, or ConvertMinibatches
        /// throws KeyNotFoundException.
        /// </summary>
        private readonly string _inputKey = "input";
        private readonly string _outputKey = "output";
        private readonly string _labelKey = "label";
        /// <summary>
        /// Fixed in the constructor; every tensor and the network itself are created on this
        /// device.
        /// </summary>
        private readonly torch.Device _device;
        private Optimizer? _optimizer;
        private ModuleTensor? _module;

        public IDictionary<string, Shape> ShapeMap { get; } = new Dictionary<string, Shape>();
        public BiDictionary<Color, int> ColorMap { get; set; } = new BiDictionary<Color, int>();
        public List<float> ClassBalance { get; set; } = new List<float>();
        /// <summary>
        /// Any deviceType other than the exact string "CPU" requests CUDA, and falls back to CPU
        /// when CUDA is not available; the comparison is case-sensitive.
        /// </summary>
        public SegmentationNet(string deviceType = "CUDA")
        {
            // Limits TorchSharp's intra-op CPU threads to one for the whole process, not just this
            // instance.
            torch.set_num_threads(1);
            DeviceType = deviceType;
            ProjectInfo = new ProjectInfo();
            ModelPackService = new ModelPackService(ProjectInfo);
            _device = torch.CPU;
            if (deviceType != "CPU")
            {
                _device = torch.cuda.is_available() ? torch.CUDA : torch.CPU;
            }
        }

        /// <summary>
        /// Same device rule as the other constructor, but ProjectInfo and the pack service come
        /// from the caller and so are shared with it.
        /// </summary>
        public SegmentationNet(ProjectInfo projectInfo, ModelPackService modelPackService, string deviceType = "CUDA")
        {
            torch.set_num_threads(1);
            DeviceType = deviceType;
            _device = torch.CPU;
            if (deviceType != "CPU")
            {
                _device = torch.cuda.is_available() ? torch.CUDA : torch.CPU;
            }
            ProjectInfo = projectInfo;
            ModelPackService = modelPackService;
        }
        /// <summary>
        /// Only the optimizer is disposed here; the module is left alone.
        /// </summary>
        ~SegmentationNet()
        {
            _optimizer?.Dispose();
        }

        private ProjectInfo ProjectInfo { get; set; }
        private ModelPackService ModelPackService { get; }
        private string DeviceType { get; }
        /// <summary>
        /// Read live from ProjectInfo, whereas the network's output channel count is fixed at Build
        /// time, so the two only agree if ProjectInfo is unchanged after Build.
        /// </summary>
        private int ClassCount => ProjectInfo.ClassCount;
        public int InputWidth { get; set; }
        public int InputHeight { get; set; }

        private int ImageChannel => ProjectInfo.ImageChannel;

        public bool Build()
        {
            _module = CreateNetwork(ProjectInfo);
            // The optimizer is made for the new module's parameters on every Build (Load replaces
            // both afterwards), and an unsupported type throws.
            _optimizer = ProjectInfo.EOptimizerType switch
            {
                OptimizerType.Adam => new AdamOptimizer(_module.parameters()),
                OptimizerType.AdamW => new AdamWOptimizer(_module.parameters()),
                _ => throw new NotImplementedException()
            };

            // ConvertMinibatches refuses to work while ShapeMap is empty, so Build must run before
            // Train or Validation. Load does not fill it.
            ShapeMap.Clear();
            ShapeMap[_inputKey] = _module.InputShape();
            ShapeMap[_labelKey] = _module.LabelShape();
            ShapeMap[_outputKey] = _module.OutputShape();
            return true;
        }

        /// <summary>
        /// Runs one optimizer step: zero gradients, forward, cross entropy against per-pixel class
        /// indices, backward, step. Returns with lossScalar 0 when the net is not built or the
        /// minibatch is rejected.
        /// </summary>
        public void Train(IDictionary<string, IList<IData>> minibatch, out double lossScalar)
        {
            lossScalar = 0;
            if (_module == null || _optimizer == null)
                return;
            if (!ConvertMinibatches(minibatch, out var rawMinibatch, out int minibatchSize))
                return;
            // Puts layers such as dropout and batch norm into training behaviour; Validation and
            // Test switch back to eval.
            _module.train();
            using var d = torch.NewDisposeScope();
            _optimizer.ZeroGradient();

            var input = torch.tensor(rawMinibatch[_inputKey], torch.ScalarType.Float32, device: _device, requires_grad: true);
            // The flat data is already in N·C·H·W order, so view only reshapes it. For example 4
            // samples of 1×256×256 give 262144 floats viewed as 4×1×256×256.
            input = input.view(minibatchSize, ShapeMap[_inputKey].Channel, ShapeMap[_inputKey].Height, ShapeMap[_inputKey].Width);
            var output = _module.forward(input);

            var label = torch.tensor(rawMinibatch[_labelKey], torch.ScalarType.Float32, device: _device, requires_grad: true);
            // Labels are viewed with the input's height and width, so each label sample must hold
            // exactly H×W values, one class per pixel.
            label = label.view(minibatchSize, ShapeMap[_inputKey].Height, ShapeMap[_inputKey].Width);
            // cross_entropy with class-index targets needs Int64; float label values are
            // truncated, e.g. 2.0 becomes class 2.
            label = label.to(torch.ScalarType.Int64, copy: false, non_blocking: false);
            var loss = torch.nn.functional.cross_entropy(output, label);
            // Read out before backward and before the scope is disposed, so the caller gets a
            // plain float.
            lossScalar = loss.item<float>();
            loss.backward();
            _optimizer.Step();
            d.DisposeEverything();
        }
        /// <summary>
        /// Runs a no-grad forward pass in eval mode and returns the flat output and label split
        /// into one array per sample. It also scores the minibatch with a fresh confusion matrix.
        /// </summary>
        public void Validation(IDictionary<string, IList<IData>> minibatch, IList<string> tensorNames, out IDictionary<string, IList<float[]>> validOutputs)
        {
            validOutputs = new Dictionary<string, IList<float[]>>();
            if (!ConvertMinibatches(minibatch, out var rawMinibatch, out int minibatchSize))
                return;
            if (_module == null)
                return;
            using var d = torch.NewDisposeScope(); // so that calculating losses doesn't leak
            using var _ = torch.no_grad();
            _module.eval();
            var input = torch.tensor(rawMinibatch[_inputKey], torch.ScalarType.Float32, device: _device, requires_grad: true);
            input = input.view(minibatchSize, ShapeMap[_inputKey].Channel, ShapeMap[_inputKey].Height, ShapeMap[_inputKey].Width);
            var output = _module.forward(input);

            var label = torch.tensor(rawMinibatch[_labelKey], torch.ScalarType.Float32, device: _device, requires_grad: true);
            label = label.view(minibatchSize, ShapeMap[_inputKey].Height, ShapeMap[_inputKey].Width);
            label = label.to(torch.ScalarType.Int64, copy: false, non_blocking: false);
            validOutputs[_outputKey] = new List<float[]>()
            {
                TensorHelper.TensorToArray(output, true)
            };
            validOutputs[_labelKey] = new List<float[]>()
            {
                TensorHelper.TensorToArray(label, false)
            };
            // A new matrix per call, so the stored scores describe only this minibatch, not an
            // accumulated epoch.
            var cm = new ConfusionMatrix();
            cm.Reset(_device, ClassCount);

            // argmax over dim 1 picks the highest-scoring class channel per pixel; both tensors
            // are flattened so each pixel becomes one prediction/label pair.
            cm.Update(label.flatten(), output.argmax(dim: 1).flatten());
            cm.Compute(out float globalAccuracy, out List<float> ious);
            _last_global_accuracy = globalAccuracy;
            _last_ious = ious;
            // Runs after the arrays and the confusion-matrix results have been read, so nothing
            // below touches tensors.
            d.DisposeEverything();

            // Splits each single flat array into minibatchSize equal slices. For example, an
            // output of 2 samples × 3 classes × 4×4 is 96 floats and becomes two 48-float arrays,
            // while the matching 32-float label becomes two 16-float arrays.
            foreach (var (k, outputRaw) in validOutputs)
            {
                if (outputRaw.Count != 1)
                    throw new Exception("Value가 1개일 때만 작동");
                List<float[]> outputVector = [];
                // Integer division; any remainder values past minibatchSize slices are dropped.
                var outputRawElementSize = outputRaw[0].Length / minibatchSize;
                for (int i = 0; i < minibatchSize; i++)
                {
                    var sample = new float[outputRawElementSize];
                    Array.Copy(outputRaw[0], outputRawElementSize * i, sample, 0, outputRawElementSize);
                    outputVector.Add(sample);
                }
                validOutputs[k] = outputVector;
            }
        }
        public void Inference(IDictionary<string, IList<IData>> minibatch, out IDictionary<string, IList<float[]>> inferenceOutputs)
        {
            inferenceOutputs = new Dictionary<string, IList<float[]>>();
        }

        /// <summary>
        /// Does nothing when no module or optimizer exists yet.
        /// </summary>
        public void Save(string filePath)
        {
            if (_module == null || _optimizer == null)
                return;

            ModelPackService.PackSave(_module, _optimizer, filePath);
        }

        /// <summary>
        /// UnPackLoad replaces both module and optimizer, and the method returns false if either
        /// comes back null. On success it fills ColorMap and the test ROI and tile size from the
        /// packed class info. ShapeMap is left as it was.
        /// </summary>
        public bool Load(string filePath, out Dictionary<string, List<string>> modelClassInfo, bool modelWarmingUp = true)
        {
            modelClassInfo = [];
            Dictionary<string, List<string>> loadedClassInfo = null!;
            ModelPackService.UnPackLoad(out _module, out _optimizer, filePath, out loadedClassInfo, DeviceType);

            if (_module == null || _optimizer == null)
                return false;

            if (modelWarmingUp)
            {
                new WarmingUpService(DeviceType);
            }
            modelClassInfo = loadedClassInfo;

            // Project classes are taken from the model only when the project has none. Each entry
            // is split on commas, with the first part as name and the second as colour, so an
            // entry without a comma throws.
            if (ProjectInfo.ClassesInfoList.Count == 0)
            {
                ProjectInfo.ClassesInfoList.Clear();
                var colorNameList = modelClassInfo["ModelClassNameColor"];
                foreach (var colorNameAndColor in colorNameList)
                {
                    var nameAndColor = colorNameAndColor.Split(',');
                    ClassInfo classInfo = new ClassInfo() { Name = nameAndColor[0], Color = nameAndColor[1] };
                    ProjectInfo.ClassesInfoList.Add(classInfo);
                }
            }
            // Maps each class's colour, looked up through ClassInfoList.i2Color, to its list
            // index. ConvertMinibatches hands this map to label images, and Test passes it on when
            // building masks.
            for (int i = 0; i < ProjectInfo.ClassesInfoList.Count; i++)
            {
                ColorMap[ClassInfoList.i2Color[i - 1]] = i;
            }

            // Each value is the first string of its list; a missing key throws
            // KeyNotFoundException and non-numeric text throws FormatException.
            var modelRoiX = int.Parse(modelClassInfo["ModelRoiX"].First());
            var modelRoiY = int.Parse(modelClassInfo["ModelRoiY"].First());
            var modelRoiWidth = int.Parse(modelClassInfo["ModelRoiWidth"].First());
            var modelRoiHeight = int.Parse(modelClassInfo["ModelRoiHeight"].First());
            _testRoi = new Rectangle(modelRoiX, modelRoiY, modelRoiWidth, modelRoiHeight);
            var modelDividWidth = int.Parse(modelClassInfo["ModelDividWidth"].First());
            var modelDividHeight = int.Parse(modelClassInfo["ModelDividHeight"].First());
            _testSize = new Size(modelDividWidth, modelDividHeight);

            return true;
        }

        public void Clear()
        {
        }

        /// <summary>
        /// Checks that the net is built, the batch is non-empty and every key has the same sample
        /// count, then reorders each sample from interleaved HWC values into planar CHW. For shape
        /// C=3, H=W=2 (elementCount 12), channel 2 of pixel 1 in sample 1 moves from
        /// dataVector[1·3+2]=5 to data[2·4+1+12]=21.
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
            // The first entry sets the batch size, and every other entry must match it.
            minibatchSize = minibatch.Values.First().Count;
            if (minibatchSize == 0)
            {
                LogHelper.Error("BatchSize가 0인 데이터 있음");
                return false;
            }
            foreach (var (k, v) in minibatch)
            {
                if (minibatchSize != v.Count)
                {
                    LogHelper.Error("BatchSize가 서로 다른 데이터 있음");
                    return false;
                }
            }
            foreach (var (k, v) in minibatch)
            {
                var shape = ShapeMap[k];
                var elementCount = shape.Channel * shape.Height * shape.Width;
                var data = new float[minibatchSize * elementCount];
                for (int i = 0; i < minibatchSize; i++)
                {
                    var d = v[i];
                    if (d is IImageLabel imageData)
                    {
                        // Label images receive this net's ColorMap before GetRawData is called on
                        // them.
                        imageData.ColorMap = ColorMap;
                    }
                    var dataVector = d.GetRawData(shape);
                    for (int channelIndex = 0; channelIndex < shape.Channel; channelIndex++)
                    {
                        for (int pixelIndex = 0; pixelIndex < shape.Height * shape.Width; pixelIndex++)
                        {
                            data[channelIndex * shape.Height * shape.Width + pixelIndex + i * elementCount] = dataVector[pixelIndex * shape.Channel + channelIndex];
                        }
                    }
                }
                rawMinibatch[k] = data;
            }
            return true;
        }


        /// <summary>
        /// Keeps only the channel at index class_number − 1 of output and target, then returns 1
        /// minus the ratio of intersection to union. The 0.0001 terms keep the ratio defined when
        /// both sums are zero, giving a loss of 0. For example, inter 3 with sums 5 and 4 gives
        /// union 6, a ratio of about 0.5 and a loss of about 0.5.
        /// </summary>
        private torch.Tensor DiceLoss(torch.Tensor output, torch.Tensor label, long class_number)
        {
            var predict = output;
            var target = torch.zeros_like(predict, device: _device);
            var index = label.unsqueeze(1);
            target.scatter(1, index, torch.ones_like(index, device: _device).to(target.dtype));


            var input = output.slice(1, class_number - 1, class_number, 1);
            var targ = target.slice(1, class_number - 1, class_number, 1);

            var inter = (input * targ).sum();
            var union = input.sum() + targ.sum() - inter;
            var dice = (inter + 0.0001) / (union + 0.0001);

            return 1 - dice;
        }
        /// <summary>
        /// nll_loss with Mean reduction already yields a scalar, so the result equals that loss
        /// times the mean per-pixel class weight. For example, with weights [0.2, 0.8] and half the
        /// pixels in class 1, the factor is 0.5.
        /// </summary>
        private torch.Tensor CrossEntropyLoss(int minibatchSize, torch.Tensor output, torch.Tensor label, List<float> classBalanceArray)
        {

            var logProb = torch.nn.functional.log_softmax(output, 1);
            var loss = torch.nn.functional.nll_loss(logProb, label, reduction: torch.nn.Reduction.Mean);
            var weightMap = torch.tensor(classBalanceArray, device: _device);
            var index = label.view(-1);
            // index_select needs Int64 indices, and each label value must be a valid index into
            // classBalanceArray.
            var weightVec = weightMap.index_select(0, index);
            var weightMatrix = weightVec.view(minibatchSize, ShapeMap[_inputKey].Height, ShapeMap[_inputKey].Width);
            var weightedLoss = loss * weightMatrix;
            return weightedLoss.mean();
        }
        private float _last_global_accuracy;
        private List<float> _last_ious = [];
        /// <summary>
        /// Reports only the IoU at index 1. Before any Validation the list is empty, and reading it
        /// throws ArgumentOutOfRangeException.
        /// </summary>
        public void GetLastValidationScore(out float globalAccuracy, out float intersectionOverUnions)
        {
            globalAccuracy = _last_global_accuracy;
            intersectionOverUnions = _last_ious[1];
        }

        /// <summary>
        /// Both are set by Load and stay empty until then; Test crops with the first and resizes to
        /// the second.
        /// </summary>
        private Rectangle _testRoi;
        private Size _testSize;



        /// <summary>
        /// Maps the ModelType string to a network, throwing for unknown names. As a side effect it
        /// sets InputWidth and InputHeight: from the ROI tile size when ROIs exist, otherwise from
        /// the project's input size.
        /// </summary>
        private ModuleTensor CreateNetwork(ProjectInfo projectInfo)
        {
            var netType = projectInfo.ModelType switch
            {
                "PSPNet" => NetType.PSPNet,
                "ResUNet" => NetType.ResUNet,
                "ResNet" => NetType.ResNet,
                "MobileNetV1" => NetType.MobileNetV1,
                "MobileNetV2" => NetType.MobileNetV2,
                "MobileNetV3" => NetType.MobileNetV3,
                "AlexNet" => NetType.AlexNet,
                "DeepLabV3Plus" => NetType.DeepLabV3Plus,
                _ => throw new NotImplementedException("다른 망은 구현되지 않음")
            };
            if (projectInfo.RoiInfoList.Count > 0)
            {
                InputWidth = projectInfo.RoiInfoList.DividedWidth;
                InputHeight = projectInfo.RoiInfoList.DividedHeight;
            }
            else
            {
                InputWidth = projectInfo.InputWidth;
                InputHeight = projectInfo.InputHeight;
            }

            switch (netType)
            {
                case NetType.ResUNet:
                    {
                        return new ResUNet("ResUNet", InputWidth, InputHeight, ImageChannel, ClassCount, _device);
                    }
                case NetType.PSPNet:
                    {
                        return new PSPNet("PSPNet", InputWidth, InputHeight, ImageChannel, ClassCount, _device);
                    }
                case NetType.MobileNetV1:
                    {
                        return new MobileNetV1("MobileNetV1", InputWidth, InputHeight, ImageChannel, ClassCount, _device);
                    }
                case NetType.MobileNetV2:
                    {
                        return new MobileNetV2("MobileNetV2", InputWidth, InputHeight, ImageChannel, ClassCount, 1.0, null, 8, null, null, 0.2, _device);
                    }
                case NetType.MobileNetV3:
                    {
                        return new MobileNetV3("MobileNetV3", InputWidth, InputHeight, ImageChannel, ClassCount, MobileNetV3.NetType.Large, null, null, 0.2, _device);
                    }
                case NetType.ResNet:
                    {
                        return new ResNet(ResNet.LayerType.R101, InputWidth, InputHeight, ImageChannel, ClassCount, false, 1, 64, null, null, null, true, device: _device);
                    }
                case NetType.AlexNet:
                    {
                        return new AlexNet("AlexNet", InputWidth, InputHeight, ImageChannel, ClassCount, 0.5f, device: _device);
                    }
                case NetType.DeepLabV3Plus:
                    {
                        return new SolviTra.Core.NN.Nets.Modules.Sgmentation.DeepLabV3Plus.Modeling("Segmentation", InputWidth, InputHeight, ImageChannel, "ResNet101", ClassCount, 16, _device);
                    }
                default:
                    {
                        throw new Exception();
                    }

            }
        }

        /// <summary>
        /// Returns the first sample's resized image when it is an ImageData; a missing, null or
        /// empty entry, or another data type, yields an empty Mat.
        /// </summary>
        public Mat GetResizedImageFromMinibatch(IDictionary<string, IList<IData>> minibatch, string key)
        {
            if (!minibatch.ContainsKey(key) || minibatch[key] == null || minibatch[key].Count == 0)
                return new Mat();

            IData d = minibatch[key].First();
            if (d is ImageData imageData)
                return imageData.ResizedImage;

            return new Mat();
        }

        /// <summary>
        /// 채널별 확률맵에서 픽셀마다 확률이 가장 큰 클래스를 골라 해당 색상의 BGR 이미지로 변환
        /// </summary>
        /// <param name="raw"></param>
        /// <param name="channel"></param>
        /// <param name="height"></param>
        /// <param name="width"></param>
        /// <param name="colorMap"></param>
        /// <param name="classMap"></param>
        /// <returns></returns>
        public Mat ProbabilityMapToMat(float[] raw, int channel, int height, int width, BiDictionary<Color, int> colorMap, out int[] classMap)
        {
            // raw is planar: the score of class c at pixel i sits at raw[c·H·W + i], and only the
            // first channel·H·W values are read. Ties keep the lower class because the comparison
            // is strict. For 2 classes and 2 pixels, raw [0.1, 0.7, 0.9, 0.3] gives pixel 0 class
            // 1 and pixel 1 class 0.
            byte[] inferImage = new byte[height * width * 3];
            classMap = new int[height * width];
            for (int i = 0, infer = 0; i < classMap.Length; i++, infer += 3)
            {
                float max = float.MinValue;
                int maxIndex = -1;
                for (int c = 0, index = i; c < channel; c++, index += classMap.Length)
                {
                    float val = raw[index];
                    if (val > max)
                    {
                        max = val;
                        maxIndex = c;
                    }
                }
                var clr = ClassInfoList.i2Color[maxIndex - 1];
                // Bytes are written in B, G, R order, matching OpenCV's default channel order for
                // the 3-channel Mat.
                inferImage[infer] = clr.B;
                inferImage[infer + 1] = clr.G;
                inferImage[infer + 2] = clr.R;
                classMap[i] = maxIndex;
            }
            return MatHelper.ByteArrayToMat(inferImage, width, height, 3);
        }

        /// <summary>
        /// Crops and resizes each image to the tile size, batches them through the network in one
        /// no-grad pass and turns the result into a mask sized like the first input image.
        /// </summary>
        public void Test(List<Mat> images, out List<Mat> outputImage)
        {
            var testImage = new List<Mat>();
            foreach (var image in images)
            {
                // An image is cropped to the ROI and resized when its width or its height differs
                // from the tile size. Otherwise it is passed through unchanged.
                if (image.Width != _testSize.Width || !(image.Height == _testSize.Height))
                {
                    Mat src = new Mat(image, _testRoi);
                    CvInvoke.Resize(src, src, _testSize, 0, 0, Inter.Linear);
                    testImage.Add(src);
                }
                else
                {
                    testImage.Add(image);
                }
            }
            var resultRaw = new List<float[]>();

            outputImage = new List<Mat>();
            if (_module == null)
                return;

            // First throws InvalidOperationException on an empty image list. Channels and size are
            // taken from the first tile only, so all tiles must share them.
            var firstMat = testImage.First();
            var channel = firstMat.NumberOfChannels;
            var width = firstMat.Width;
            var height = firstMat.Height;
            var testImageCount = testImage.Count;
            Shape shape = new Shape(channel, width, height);
            var elementCount = channel * height * width;
            var rawData = new float[testImageCount * elementCount];
            for (int i = 0; i < testImageCount; i++)
            {
                // Each tile goes through SegGrayInputData and then through the same HWC-to-CHW
                // reordering as ConvertMinibatches.
                var srcImage = new SegGrayInputData();
                srcImage.LoadFromMat(testImage[i]);
                var data = srcImage.GetRawData(shape);
                for (int channelIndex = 0; channelIndex < shape.Channel; channelIndex++)
                {
                    for (int pixelIndex = 0; pixelIndex < height * width; pixelIndex++)
                    {
                        rawData[channelIndex * height * width + pixelIndex + i * elementCount] = data[pixelIndex * channel + channelIndex];
                    }
                }
            }

            using (var d = torch.NewDisposeScope())
            using (var _ = torch.no_grad())
            {
                _module.eval();
                var input = torch.tensor(rawData, torch.ScalarType.Float32, device: _device, requires_grad: true);
                input = input.view(testImageCount, shape.Channel, shape.Height, shape.Width);
                var output = _module.forward(input);

                // The whole batch becomes a single flat array, so the loop below runs once and
                // outputImage receives one Mat per call.
                resultRaw = [TensorHelper.TensorToArray(output, true)];
                // Disposed after the array is taken; the loop below works only on managed arrays.
                d.DisposeEverything();

                foreach (var raw in resultRaw)
                {
                    var outputMat = MatGenerationHelper.ProbabilityMapToMat(raw, ProjectInfo.ClassCount, (int)shape.Height, (int)shape.Width, ColorMap, out var classMap, out var colorMat);
                    // A blank single-channel 8-bit canvas the size of the first original image;
                    // RoiResize receives it with the predicted mat and _testRoi.
                    Mat inferMask = new Mat(images.First().Size, DepthType.Cv8U, 1);
                    var mask = MatHelper.RoiResize(inferMask, outputMat, _testRoi, true);
                    outputImage.Add(mask);
                }


            }



        }
    }
}
