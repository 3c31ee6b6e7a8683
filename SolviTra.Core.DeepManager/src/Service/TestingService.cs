/*
 * Runs a loaded network over labeled images and reports how it did, in one of two modes: a plain
 * test fed from image folders by a Feeder, or a pipe test fed by a ComFeeder. Neither start method
 * builds a tester until ModelLoad has loaded a network. Each start builds a tester with
 * minibatches of one and hooks its events to shared handlers. Each tested minibatch either adds to
 * a label-by-prediction confusion matrix (classification) or writes a probability-map image beside
 * the input (segmentation), and updates UpdatedImageInfo. When a test finishes, per-class hit and
 * miss rates go to the project's class list and the service stops.
 */
namespace SolviTra.Core.DeepManager.Service;

using global::DeepManager.Structure;

using Emgu.CV;
using Emgu.CV.CvEnum;
using Emgu.CV.Util;

using SolviTra.Core.DeepManager.Core.Infomation;
using SolviTra.Core.DeepManager.Models;
using SolviTra.Core.DeepManager.Shell.Controls;
using SolviTra.Core.DeepManager.Shell.Controls.ViewModels;
using SolviTra.Core.Image.Helpers;
using SolviTra.Core.NN.Data;
using SolviTra.Core.NN.Helpers;
using SolviTra.Core.NN.Infomation;
using SolviTra.Core.NN.Nets;
using SolviTra.Core.NN.Nets.Common;
using SolviTra.Core.NN.Services;
using SolviTra.Core.NN.Tester;
using SolviTra.Core.NN.Trainer;
using SolviTra.Core.TorchSharp.Common;

using System.Drawing;
using System.Linq;

public class TestingService
{
    /// <summary>
    /// Running, Paused and Stopped belong to the plain test, ComRunning and ComStopped to the pipe
    /// test; pausing the pipe test also sets ComStopped, and a later ComStartOrPause resumes it
    /// because its tester is not stopped.
    /// </summary>
    public enum TestingState
    {
        Running,
        Paused,
        Stopped,

        ComRunning,
        ComStopped,
    }

    public delegate void TestingStateChangedEventHandler(TestingState testingState);
    public delegate void UpdatedImageInfoEventHandler(ImageInfo imageInfo);

    private ShellMessenger ShellMessenger { get; }
    private StatusLeftBarViewModel StatusBarViewModel { get; }
    private ProjectInfo ProjectInfo { get; }
    private ModelPackService ModelPackService { get; }

    /// <summary>
    /// Set by ModelLoad; its concrete type decides how each tested minibatch is handled.
    /// </summary>
    public INeuralNet Network { get; private set; } = null;
    private IFeeder Feeder {  get; set; } = null;
    // The pipe test keeps its own feeder, so neither mode runs on the other's.
    private ComFeeder ComFeeder { get; set; } = null;
    private TesterBase Tester { get; set; } = null;
    private ComTesterBase ComTester { get; set; } = null;

    /// <summary>
    /// These names tie the two feeder data sets to tensors, and OutputKey picks the network's
    /// output vectors and output shape in the minibatch handler.
    /// </summary>
    public string InputKey { get; } = "input";
    public string LabelKey { get; } = "label";
    public string OutputKey { get; } = "output";

    private TestingState _currentTestingState = TestingState.Stopped;

    /// <summary>
    /// Rows are indexed by labeled class and columns by predicted class; it is rebuilt as a square
    /// of zeros on each new start and read when a test finishes.
    /// </summary>
    public List<List<int>> ConfuseMatrix { get; set; } = new List<List<int>>();

    /// <summary>
    /// Set from the network's Load result, not from the return value of ModelLoad.
    /// </summary>
    public bool IsModelLoaded { get; private set; } = false;

    public TestingService(ShellMessenger shellMessenger,
        StatusLeftBarViewModel statusBarViewModel,
        ProjectInfo projectInfo,
        ModelPackService modelPackService)
    {
        ShellMessenger = shellMessenger;
        StatusBarViewModel = statusBarViewModel;
        ProjectInfo = projectInfo;
        ModelPackService = modelPackService;
    }

    public TestingState CurrentTestingState
    {
        get => _currentTestingState;
        // The event fires only on a real change, so setting the same state twice raises nothing.
        private set
        {
            if (_currentTestingState == value) return;

            _currentTestingState = value;
            TestingStateChanged?.Invoke(_currentTestingState);
        }
    }

    public event TestingStateChangedEventHandler TestingStateChanged;

    public ImageInfo _updatedImageInfo = new ImageInfo();
    public ImageInfo UpdatedImageInfo
    {
        get => _updatedImageInfo;
        set
        {
            if (_updatedImageInfo == value) return;

            _updatedImageInfo = value;
            UpdatedImageInfoChanged?.Invoke(_updatedImageInfo);
        }
    }

    public event UpdatedImageInfoEventHandler UpdatedImageInfoChanged;

    /// <summary>
    /// Picks a network for the project's DeepType on "CUDA", builds it, loads weights from
    /// modelPath and fills its ColorMap. Any other DeepType, and any other failure, comes out as a
    /// NotImplementedException carrying the original exception text. The method returns true
    /// whenever nothing is thrown; whether the weights loaded is kept in IsModelLoaded.
    /// </summary>
    public bool ModelLoad(string modelPath)
    {
        try
        {
            Network = ProjectInfo.DeepType switch
            {
                "Segmentation" => new SegmentationNet(ProjectInfo, ModelPackService, "CUDA"),
                "Classification" => new ClassificationNet(ProjectInfo, ModelPackService, "CUDA"),
                _ => throw new NotImplementedException(),
            };
            if (Network is INeuralNet network)
            {
                network.Build();
                IsModelLoaded = network.Load(modelPath, out _, true);
                // Index i is stored under i2Color[i - 1], one step back: with three entries the
                // keys i2Color[-1], i2Color[0] and i2Color[1] map to 0, 1 and 2.
                for (int i = 0; i < ProjectInfo.ClassesInfoList.Count; i++)
                {
                    network.ColorMap[ClassInfoList.i2Color[i - 1]] = i;
                }
            }
            else throw new Exception();
        }
        catch (Exception ex)
        {
            throw new NotImplementedException($"TestingService.ModelLoad(). {ex}");
        }
        return true;
    }

    /// <summary>
    /// Toggles the plain test: from any state but Running it resumes or starts one, and from
    /// Running it pauses. A start that fails, or finds no test images, leaves the state as it was.
    /// </summary>
    public void StartOrPause()
    {
        if (CurrentTestingState != TestingState.Running)
        {
            if (!(Network is not null && IsModelLoaded)) { return; }
            // A paused test goes on where it was, as does one still running whose state the pipe
            // test took over: a second tester would share its feeder.
            if (Tester is { IsStopped: false })
            {
                Tester.Resume();
                CurrentTestingState = TestingState.Running;
                return;
            }
            // Each run gets a new feeder over the test images: a test set feeder reads them once
            // and does not start over.
            (Feeder as IDisposable)?.Dispose();
            var feeder = new Feeder(ProjectInfo, ProjectInfo.TestKey);
            Feeder = feeder;
            SetupFeeder(Feeder, ProjectInfo.TrainImagePath);
            // Without test images the feeder is not ready: there is nothing to test.
            if (!feeder.IsReady) { return; }
            Feeder.Run();

            // With a minibatch size of 1, the handler reads only the first item of each list.
            Tester = new TesterBase(Network, Feeder, ProjectInfo) { MinibatchSize = 1 };

            ConfuseMatrix.Clear();
            int classCount = ProjectInfo.ClassesInfoList.Count;
            // With three classes this gives three rows of [0, 0, 0]; emptying the old list first
            // means anyone holding the previous reference also sees it empty.
            ConfuseMatrix = Enumerable.Range(0, classCount).Select(_ => Enumerable.Repeat(0, classCount).ToList()).ToList();
            Tester.MinibatchTested += Tester_MinibatchTested;
            Tester.TestFinished += Tester_TestFinished;
            Tester.TestStatusChanged += Tester_TestStatusChanged;
            // If the tester does not start, its handlers stay attached and the state is left
            // unchanged.
            if (!Tester.Start()) { return; }
            CurrentTestingState = TestingState.Running;
        }
        else
        {
            // Pausing keeps the tester and its feeder, so the next call takes the resume branch
            // above.
            Tester?.Pause();
            CurrentTestingState = TestingState.Paused;
        }
    }

    private void Tester_TestStatusChanged(string msg)
    {
        StatusBarViewModel.StatusBarMessage = msg;
    }

    public void Stop()
    {
        // The state changes, and listeners hear of it, before the tester is stopped.
        CurrentTestingState = TestingState.Stopped;
        
        if (Tester is null) return;
        Tester.Stop();
        // Only the plain tester's handlers are detached here; the pipe tester keeps its own.
        Tester.MinibatchTested -= Tester_MinibatchTested;
        Tester.TestFinished -= Tester_TestFinished;
        Tester.TestStatusChanged -= Tester_TestStatusChanged;
    }

    /// <summary>
    /// Toggles the pipe test like StartOrPause does the plain one, but it reads from
    /// ValidationImagePath, keeps one ComFeeder across starts, does not check that the feeder is
    /// ready, and marks a pause as ComStopped.
    /// </summary>
    public void ComStartOrPause()
    {
        if (CurrentTestingState != TestingState.ComRunning)
        {
            if (!(Network is not null && IsModelLoaded)) { return; }
            // A paused pipe test goes on where it was, as does one still running whose state the
            // plain test took over: a second tester would share its feeder.
            if (ComTester is { IsStopped: false })
            {
                ComTester.Resume();
                CurrentTestingState = TestingState.ComRunning;
                return;
            }
            // The feeder connects to the pipe once and is set up again on every new start.
            ComFeeder ??= new ComFeeder(ProjectInfo, ProjectInfo.ComTestKey);
            SetupFeeder(ComFeeder, ProjectInfo.ValidationImagePath);
            // A new tester is built on each fresh start, over the same ComFeeder.
            ComTester = new ComTesterBase(Network, ComFeeder, ProjectInfo) { MinibatchSize = 1};

            ConfuseMatrix.Clear();
            int classCount = ProjectInfo.ClassesInfoList.Count;
            ConfuseMatrix = Enumerable.Range(0, classCount).Select(_ => Enumerable.Repeat(0, classCount).ToList()).ToList();
            ComTester.MinibatchTested += Tester_MinibatchTested;
            ComTester.TestFinished += Tester_TestFinished;
            ComTester.TestStatusChanged += Tester_TestStatusChanged;

            if (!ComTester.Start()) { return; }
            CurrentTestingState = TestingState.ComRunning;
        }
        else
        {
            ComTester?.Pause();
            CurrentTestingState = TestingState.ComStopped;
        }
    }
    
    public void ComStop()
    {
        // Unlike Stop, no handlers are detached here, so the pipe tester stays wired to the shared
        // handlers.
        CurrentTestingState = TestingState.ComStopped;

        // The tester ends after its current message; the feeder takes no more messages until the
        // next start.
        ComTester?.Stop();
        ComFeeder?.Stop();
    }

    /// <summary>
    /// Points the feeder at two folders under imagePath: "inputs" PNGs read as SegGrayInputData
    /// under InputKey, and "labels" PNGs with JSON info of type LabelWorld under LabelKey, marked
    /// as labels. The count passed is the number of project test images, whatever imagePath is.
    /// </summary>
    private void SetupFeeder(IFeeder feeder, string imagePath)
    {
        feeder.Setup(new List<DataSetDescription>()
        {
            new DataSetDescription(){ Dir = Path.Combine(imagePath, "inputs"), Extension = ".png", DataType = typeof(SegGrayInputData), TensorName = InputKey },
            new DataSetDescription(){ Dir = Path.Combine(imagePath, "labels"), Extension = ".png", DataType = typeof(SegGrayLabelData), InfoExtension = ".json", DataInfoType = typeof(LabelWorld), TensorName = LabelKey, IsLabel = true },
        }, ProjectInfo.TestImageInfos.Count, false, false);
    }
   
    /// <summary>
    /// Runs for each tested minibatch from either tester; the network's type decides between
    /// counting a classification result and saving a segmentation map.
    /// </summary>
    private void Tester_MinibatchTested(IDictionary<string, IList<IData>> minibatch, IDictionary<string, IList<float[]>> outputs)
    {
        if (Network is ClassificationNet network)
        {
            Network.GetLastValidationScore(out var trainScore, out var valScore);
            // The highest output becomes the prediction: outputs [0.1, 0.7, 0.2] give Value 70 and
            // Index 1.
            var prediction = outputs[OutputKey].First().ToList().Select((value, index) => new { Value = value * 100, Index = index })
                                  .MaxBy(x => x.Value);

            // MaxBy yields null only for an empty output vector, and then nothing is counted.
            if (prediction is null) return;

            if (minibatch[InputKey].First() is ImageData image)
            {
                // The first label info of the input holds its true class; -1 is not counted, and a
                // label 2 predicted as 1 adds one to row 2, column 1.
                int labelClass = image.ImageInfo.LabelInfos.First().Class;
                if (labelClass != -1)
                {
                    int predictedClass = prediction.Index;
                    ConfuseMatrix[labelClass][predictedClass]++;
                }
            }
            else
            {
                throw new NotImplementedException();
            }

            // Every ImageData in the minibatch, input and label alike, sets UpdatedImageInfo in
            // turn, so listeners end with the last one; Detected is the i2s entry for the
            // predicted index followed by "(70%)".
            foreach (var keyValuePair in minibatch)
            {
                foreach (var value in keyValuePair.Value)
                {
                    if (value is not ImageData data) continue;
                    UpdatedImageInfo = new ImageInfo() { FullPath = data.FileFullName, LabelInfos = data.ImageInfo.LabelInfos, Detected = ClassInfoList.i2s[prediction.Index] + $"({prediction.Value:0}%)"};
                }
            } 
        }
        else if (Network is SegmentationNet segNet)
        {
            Network.GetLastValidationScore(out var trainScore, out var valScore);

            // Channel Last에서 Output 조정
            var outputShape = Network.ShapeMap[OutputKey];
            // The first output vector becomes a Mat built from the output shape and the net's
            // ColorMap; openmap, which is what gets saved below, comes out alongside.
            var outputMat = MatGenerationHelper.ProbabilityMapToMat(
                                                       outputs[OutputKey].First(),
                                                       (int)outputShape.Channel,
                                                       (int)outputShape.Height,
                                                       (int)outputShape.Width,
                                                       segNet.ColorMap, out int[] max, out Mat openmap);

            Mat? rectMat = outputMat.Clone();
            // A binary threshold at 1 sets every pixel above 1 to 255 and the rest to 0 before
            // labeling.
            CvInvoke.Threshold(rectMat, rectMat, 1, 255, ThresholdType.Binary);
                 
            List<Mat> label = null;
            VectorOfVectorOfPoint? contoursIndexs = null;
            MatHelper.Labeling(rectMat, 0, 0, out label, out contoursIndexs, 1, 2);

            // 만약 Segmentation의 MinibathData가 ImageData라면
            foreach (var keyValuePair in minibatch)
            {
                foreach (var data in keyValuePair.Value)
                {
                    if (data is not ImageData imageData) continue;
                    // Label data is skipped, so only input images produce a saved map.
                    if (data is SegGrayLabelData) continue;
                    
                    System.Drawing.Rectangle roi = imageData.Roi;
                    // An empty Roi falls back to the image's original ROI.
                    if (roi.IsEmpty) {roi = imageData.GetOriginalRoi();}

                    string directoryPath = Path.GetDirectoryName(imageData.FileFullName);
                    if (directoryPath is not null)
                    {
                        // 실제 vaildation이미지 resized해서 저장
                        var inputNewMat = new Mat();
                        // A one-channel source is expanded to BGR; a color source is cloned rather
                        // than passed on, so OriginImage itself is not the Mat handed to the
                        // resize.
                        if (imageData.OriginImage.NumberOfChannels == 1) CvInvoke.CvtColor(imageData.OriginImage, inputNewMat, ColorConversion.Gray2Bgr);
                        else inputNewMat = imageData.OriginImage.Clone();
                        var newMat = MatHelper.RoiResize(inputNewMat, openmap, roi, true);
                        // The map is saved in the source image's folder, named from FileName with
                        // the suffix _tested(ProbabilityMap).png.
                        var fileFullName = Path.Combine(directoryPath, $"{imageData.FileName}_tested(ProbabilityMap).png");
                        newMat.Save(fileFullName);

                        // Detected shows the network's last validation score, not a per-image
                        // result: 0.873 shows as "87.3%".
                        UpdatedImageInfo = new ImageInfo() { FullPath = imageData.FileFullName, LabelInfos = imageData.ImageInfo.LabelInfos, Detected = $"{valScore * 100:0.0}%" };
                    }
                }
            }
        }
    }

    /// <summary>
    /// Returns the resized image of the first item under key, or an empty Mat when the key is
    /// missing, its list is null or empty, or the first item is not ImageData.
    /// </summary>
    private Mat GetResizedImageFromMinibatch(IDictionary<string, IList<IData>> minibatch, string key)
    {
        if (!minibatch.ContainsKey(key) || minibatch[key] == null || minibatch[key].Count == 0)
        {
            return new Mat();
        }

        var firstData = minibatch[key].First();
        if (firstData is ImageData imgData)
        {
            return imgData.ResizedImage;
        }

        return new Mat();
    }
    
    /// <summary>
    /// Runs when either tester finishes and turns each confusion-matrix row into a hit rate and a
    /// false-detection rate for that class.
    /// </summary>
    private void Tester_TestFinished()
    {
        for (int i = 0;  i < ConfuseMatrix.Count; i++)
        {
            int right = ConfuseMatrix[i][i];
            // Column i counts every image predicted as class i, row i every image labeled as it;
            // at i = 1 with row [1, 8, 1] and column [2, 8, 0], right is 8, total 10 and diff 2,
            // giving "80%" and "20%".
            int detectCol= ConfuseMatrix.Sum(row => row[i]);
            int total = ConfuseMatrix[i].Sum();

            int diff = detectCol - right;

            double rightPercentage = (double)right / total * 100;
            double wrongPercentage = (double)diff / total * 100;

            // right sits in row i, so a zero total always makes rightPercentage 0/0, which is NaN;
            // classes with no labeled images keep their earlier results.
            if (!double.IsNaN(rightPercentage) && !double.IsNaN(wrongPercentage))
            {
                //When image is ZERO, Nan value is calculated
                // i is a class id; its place in the class list is one further on, after "-".
                ProjectInfo.ClassesInfoList.UpdateResult(i + 1, $"{rightPercentage:0}%", $"{wrongPercentage:0}%");
            }
        }
        // Stop sets the state to Stopped and detaches the plain tester's handlers, whichever
        // tester finished.
        Stop();
    }
}
