/*
 * Drives model training for the open project: a model change from the shell picks a segmentation
 * or classification network and feeder augmentors, and StartOrPause then builds the network, sets
 * up and runs the train and validation feeders and starts a TrainerBase, or pauses and resumes it.
 * Trainer callbacks come back through the handlers: trained minibatches publish the loss once per
 * epoch, validated ones publish smoothed accuracy and IoU plus an input, label and output preview,
 * and backups run a validation pass and save the weights with the scores in the file name. State,
 * metric and preview changes reach the UI through events raised from the property setters.
 */
using Avalonia.Media.Imaging;
using Avalonia.Platform;
using DeepManager.Structure;
using DeepManager.Trainer;
using Emgu.CV;
using Emgu.CV.Structure;
using System.Drawing;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using SolviTra.Avalonia.Infrastructure.Common.Helpers;
using SolviTra.Core.DeepManager.Core.Infomation;
using SolviTra.Core.DeepManager.Models;
using SolviTra.Core.DeepManager.Shell.Controls;
using SolviTra.Core.DeepManager.Shell.Controls.ViewModels;
using SolviTra.Core.Image;
using SolviTra.Core.Image.Helpers;
using SolviTra.Core.Infrastructure.DataStructures;
using SolviTra.Core.Infrastructure.Logging;
using SolviTra.Core.NN;
using SolviTra.Core.NN.Data;
using SolviTra.Core.NN.Helpers;
using SolviTra.Core.NN.Infomation;
using SolviTra.Core.NN.Nets;
using SolviTra.Core.NN.Nets.Common;
using SolviTra.Core.NN.Services;
using SolviTra.Core.NN.Trainer;
using SolviTra.Core.TorchSharp.Common;
using SolviTra.Core.TorchSharp.Module;
using SolviTra.Core.VisualTree;

namespace SolviTra.Core.DeepManager.Service
{
    public class TrainingService
    {
        public delegate void TrainingStateChangedEventHandler(TrainingState trainingState);
        public delegate void ValidationImageUpdateEventHandler(List<Bitmap> bitmaps);
        public delegate void EvaluationMetricsValueUpdateEventHandler(Dictionary<string, double> metrics);
        public delegate void StartOrPauseEventHandler(bool isStart);
        /// <summary>
        /// The state only changes through the CurrentTrainingState setter; Stopped is the start
        /// value and the value after Stop, a reached target epoch or a faulted training task.
        /// </summary>
        public enum TrainingState
        {
            Running,
            Paused,
            Stopped
        }
        /// <summary>
        /// Backing fields for the properties below; they are public, and writing them directly
        /// skips the change events those setters raise.
        /// </summary>
        public TrainingState _currentTrainingState = TrainingState.Stopped;
        public List<Bitmap> _lastValidationImage = new List<Bitmap>();
        public Dictionary<string,double> _lastEvaluationMetricValue = new Dictionary<string,double>(); 
        /// <summary>
        /// Ceiling of the last epoch whose loss was published; Trainer_MinibatchTrained compares
        /// against it so the loss goes out once per epoch.
        /// </summary>
        private int _epochUpdated = 0;


        #region Constructor
        public TrainingService(ShellMessenger shellMessenger, IImageOperationService imageOperationService, ProjectInfo projectInfo, ModelPackService modelPackService)
        {
            ShellMessenger = shellMessenger;
            ImageOperationService = imageOperationService;
            ProjectInfo = projectInfo;
            ModelPackService = modelPackService;
            CurrentWorkspace = new global::DeepManager.Structure.Workspace();
            // Both feeders are built from the same project info, one with the train key and one
            // with the validation key; ShellMessenger_ModelChanged later swaps the project info on
            // both together.
            TrainFeeder = new Feeder(projectInfo, ProjectInfo.TrainKey);            
            ValidFeeder = new Feeder(projectInfo, ProjectInfo.ValidKey);
            LastValidationImage = new List<Bitmap>();
            EvaluationMetricsValue = new Dictionary<string, double>();
            // The network exists only after the first ModelChanged; until then Network is null and
            // StartOrPause returns at once.
            ShellMessenger.ModelChanged += ShellMessenger_ModelChanged;
        }

        #endregion

        #region Property
        private ShellMessenger ShellMessenger { get; }
        private IImageOperationService ImageOperationService { get; }
        private ProjectInfo ProjectInfo { get; set; }
        private ModelPackService ModelPackService { get; }
        public INeuralNet Network { get; private set; } = null;
        private Feeder TrainFeeder { get; }
        private Feeder ValidFeeder { get; }
        private global::DeepManager.Structure.Workspace CurrentWorkspace { get; set; }
        public global::DeepManager.Trainer.TrainerBase Trainer { get; set; } = null;
        public TrainingState CurrentTrainingState
        {
            get
            {
                return _currentTrainingState;
            }
            private set
            {
                // Setting the same state again raises nothing, so Stop on an already stopped
                // service stays silent.
                if (_currentTrainingState == value) return;
                _currentTrainingState = value;
                TrainingStateChanged?.Invoke(_currentTrainingState);
            }
        }
        public Dictionary<string, double> EvaluationMetricsValue
        {
            get
            {
                return _lastEvaluationMetricValue;
            }
            set
            {
                // The check is by reference: the handlers always assign a new dictionary, so every
                // publish raises the event even when the numbers repeat.
                if (_lastEvaluationMetricValue == value) return;
                _lastEvaluationMetricValue = value;
                EvaluationMetricsValueUpdated?.Invoke(_lastEvaluationMetricValue);
            }
        }
        public List<Bitmap> LastValidationImage
        {
            get
            {
                return _lastValidationImage;
            }
            set
            {
                if (_lastValidationImage == value) return;
                _lastValidationImage = value;
                ValidationImageUpdated?.Invoke(_lastValidationImage);
            }
        }
        public string InputKey { get; } = "input";
        public string OutputKey { get; } = "output";
        public string LabelKey { get; } = "label";
        public string AccuracyKey { get; set; } = "Accuracy"; 
        public string IOUKey { get; set; } = "IOU";       
        public string LossKey { get; set; } = "Loss";       

        private static int MeanBufferSize { get; } = 10;

        private MeanBuffer GlobalAccuracySmoothed { get; } = new MeanBuffer(MeanBufferSize);
        /// <summary>
        /// Filled by UpdateIouSmoothed, one buffer per IoU value of its first call; the shown
        /// caller passes one value, so index 0 is the only buffer.
        /// </summary>
        private List<MeanBuffer> IouSmoothed { get; } = new List<MeanBuffer>();
        #endregion

        #region Event

        public event TrainingStateChangedEventHandler TrainingStateChanged;
        public event ValidationImageUpdateEventHandler ValidationImageUpdated;
        public event EvaluationMetricsValueUpdateEventHandler EvaluationMetricsValueUpdated;
        public event StartOrPauseEventHandler StartOrPauseClicked;


        #endregion

        #region Methods
        /// <summary>
        /// Toggles between starting and pausing. With no network loaded this does nothing; the
        /// network is created on ModelChanged. A paused session resumes the same trainer, so the
        /// weights, optimizer and epoch carry on; only a start from Stopped builds a new network.
        /// </summary>
        public void StartOrPause()
        {
            if (Network == null) return;
            if (CurrentTrainingState == TrainingState.Paused)
            {
                // 재개
                if (Trainer?.Resume() is not true) return;
                // A failed resume or a null Trainer has already returned with the state still
                // Paused and no event; only a successful resume gets here, and listeners hear true
                // before the state turns Running.
                StartOrPauseClicked?.Invoke(true);
                CurrentTrainingState = TrainingState.Running;
            }
            else if (CurrentTrainingState != TrainingState.Running)
            {
                // A Build that returns false is turned into an exception so both failure kinds
                // leave through one rethrow, before any feeder is set up or the state changes.
                try
                {
                    if (!Network.Build())
                    {
                        throw new Exception();
                    }
                }
                catch (Exception err)
                {
                    throw new NotImplementedException($"TrainingService.Start(). {err}");
                }

                try
                {             
                    // Each feeder reads PNG inputs and labels from the inputs and labels folders
                    // under its group's image path.
                    SetupFeeder(TrainFeeder, ProjectInfo.TrainImagePath);
                    SetupFeeder(ValidFeeder, ProjectInfo.ValidationImagePath);
                    // A group without images leaves its feeder not ready; training needs both.
                    if (!TrainFeeder.IsReady || !ValidFeeder.IsReady)
                        throw new Exception("TrainSet and ValidSet both need labelled images.");
                    // If setup or start fails, both feeders are stopped before rethrowing, so no
                    // feeder stays running without a trainer. Each feeder's loading task is
                    // started once and later setups reuse it, unless it has ended on a failure
                    // (an image or mask that could not be read): then it is started again.
                    if (TrainFeeder.LoadingTask is null || TrainFeeder.LoadingTask.IsCompleted) TrainFeeder.Run();
                    if (ValidFeeder.LoadingTask is null || ValidFeeder.LoadingTask.IsCompleted) ValidFeeder.Run();
                }
                catch (Exception err)
                {
                    TrainFeeder.Stop();
                    ValidFeeder.Stop();
                    throw new Exception($"TrainingService.Start(). {err}");
                }

                // Maps each class color to its class number: k starts at 1 and reads color k-1, so
                // with three classes i2Color[0] maps to 1 and i2Color[1] to 2, and this loop
                // writes no entry for 0.
                for (int k = 1; k < ProjectInfo.ClassesInfoList.Count; k++)
                {
                    Network.ColorMap[ClassInfoList.i2Color[k - 1]] = k;
                }

                // The class balance is read from the train feeder after its setup above and handed
                // to the network.
                Network.ClassBalance = TrainFeeder.ClassBallance;

                // Each start from Stopped builds a new trainer with the epoch reset to 0, and the
                // handlers are attached to that new instance. Backups go to the project's
                // BackupModelPath.
                Trainer = new TrainerBase(Network, TrainFeeder, ValidFeeder)
                {
                    WorkspaceDir = ProjectInfo.BackupModelPath,
                    MinibatchSize = 2,
                    BackupPerBatch = 10.0,
                    ValidationPerBatch = 1.0,
                    CurrentEpoch = 0.0,
                    TargetEpoch = 100000.0
                };

                // Each new trainer gets its own subscriptions; an older trainer keeps the ones it
                // was given.
                Trainer.MinibatchTrained += Trainer_MinibatchTrained;
                Trainer.MinibatchValidated += Trainer_MinibatchValidated;
                Trainer.BackupSaving += Trainer_BackupSaving;
                Trainer.TargetEpochReached += Trainer_TargetEpochReached;
                // This event is raised before Start; if Start returns false the method leaves with
                // the state still Stopped after listeners have already heard true.
                StartOrPauseClicked?.Invoke(true);
                if (Trainer.Start() is false) return;
                CurrentTrainingState = TrainingState.Running;
                // A step that throws ends the trainer's task: the error is logged and, unless a
                // newer trainer has started meanwhile, the state goes to Stopped.
                var trainer = Trainer;
                // OnlyOnFaulted means a task that completes normally or is canceled runs no
                // continuation, so the state is left as the trainer's own events set it.
                trainer.TrainingTask?.ContinueWith(task =>
                {
                    LogHelper.Error($"TrainingService: training stopped. {task.Exception?.InnerException?.Message}");
                    if (Trainer == trainer) Stop();
                }, TaskContinuationOptions.OnlyOnFaulted);
            }
            else
            {
                // 일시 정지
                Trainer?.Pause();
                // The state turns Paused and listeners hear false after the pause request; the
                // next call then takes the resume branch.
                CurrentTrainingState = TrainingState.Paused;
                StartOrPauseClicked?.Invoke(false);
            }

        }

        private void Trainer_MinibatchTrained(IDictionary<string, IList<IData>> minibatch, double loss, double iteration, double epoch)
        {
            // Ceiling maps a fractional epoch to the epoch it falls in: 0.3 and 0.7 give 1, 1.2
            // gives 2, so starting from _epochUpdated 0 the sequence 0.3, 0.7, 1.2 publishes at
            // 0.3 and 1.2 only.
            var epochInt = (int)Math.Ceiling(epoch);
            if (Trainer != null && epochInt != _epochUpdated)
            {
                _epochUpdated = epochInt;
                // The new dictionary holds only the loss, so listeners receive loss and validation
                // scores in separate updates.
                EvaluationMetricsValue = new Dictionary<string, double> { [LossKey] = loss };
            }
        }

        /// <summary>
        /// Runs after each validated minibatch. The global accuracy and the IoU are smoothed and
        /// published under AccuracyKey and IOUKey; the preview shows the first output in the batch.
        /// </summary>
        private void Trainer_MinibatchValidated(IDictionary<string, IList<IData>> minibatch, IDictionary<string, IList<float[]>> outputs)
        {
            if (Network==null) return;
            // The scores are read from the network's state after its last validation, not computed
            // from the outputs passed in.
            Network.GetLastValidationScore(out float globalAcc, out float  iou);

            GlobalAccuracySmoothed.Insert(globalAcc);
            UpdateIouSmoothed(new List<float> { iou });
            EvaluationMetricsValue = new Dictionary<string, double>
            {
                [AccuracyKey] = GlobalAccuracySmoothed.Mean,
                [IOUKey] = IouSmoothed[0].Mean
            };
            // The preview uses the minibatch input and label as resized by the network, and turns
            // the first output probability map into a Mat through ColorMap; the extra out value is
            // discarded.
            Mat inputMat = Network.GetResizedImageFromMinibatch(minibatch, InputKey);
            Mat labelMat = Network.GetResizedImageFromMinibatch(minibatch, LabelKey);
            var outputShape = Network.ShapeMap[OutputKey];
            Mat outputMat = Network.ProbabilityMapToMat(
                outputs[OutputKey].First(),
                (int)outputShape.Channel,
                (int)outputShape.Height,
                (int)outputShape.Width,
                Network.ColorMap,
                out int[] _);
            ValidationImageUpdate(inputMat, labelMat, outputMat);
        }    
        private Bitmap ConvertMatToBitmap(Mat mat)
        {
            // Two steps: the image service wraps the Mat, then BitmapHelper produces the Avalonia
            // bitmap; ValidationImageUpdate drops a null result.
            var image = ImageOperationService.Create(mat, false);
            BitmapHelper.ImageToBitmap(image, out var bitmap);
            return bitmap;
        }
        private void UpdateIouSmoothed(List<float> intersectionOverUnions)
        {
            // The buffer count is set by the first call; later calls must pass no more values than
            // that first call created buffers for.
            if (IouSmoothed.Count == 0)
            {
                foreach (var _ in intersectionOverUnions)
                    IouSmoothed.Add(new MeanBuffer(MeanBufferSize));
            }
            for (int i = 0; i < intersectionOverUnions.Count; ++i)
                IouSmoothed[i].Insert(intersectionOverUnions[i]);
        }
        private void ValidationImageUpdate(Mat inputMat, Mat labelMat, Mat outputMat)
        {
            var inputImage = ConvertMatToBitmap(inputMat);
            var labelImage = ConvertMatToBitmap(labelMat);
            var outputImage = ConvertMatToBitmap(outputMat);
            var bitmapList = new[] { inputImage, labelImage, outputImage }
                .Where(image => image != null)
                .ToList();

            // The preview is published only when all three conversions gave a bitmap, so listeners
            // never get a partial set; otherwise the previous images stay.
            if (bitmapList.Count == 3)
                LastValidationImage = bitmapList;
        }
        /// <summary>
        /// Builds an overlay preview: the probability map becomes a Mat, a gray input is converted
        /// to three channels in place (so the caller's Mat changes too) when channel counts differ,
        /// then CreateOverlayImage draws the mask on it.
        /// </summary>
        private Mat ProcessOutputImage(SegmentationNet net, IDictionary<string, IList<float[]>> outputs, Mat inputMat)
        {
            var outputShape = net.ShapeMap[OutputKey];
            var outputMat = MatGenerationHelper.ProbabilityMapToMat(outputs[OutputKey].First(), (int)outputShape.Channel, (int)outputShape.Height, (int)outputShape.Width, net.ColorMap, out _, out _);

            if (!outputMat.NumberOfChannels.Equals(inputMat.NumberOfChannels)) CvInvoke.CvtColor(inputMat, inputMat, Emgu.CV.CvEnum.ColorConversion.Gray2Bgr);

            var overlayedImage = CreateOverlayImage(inputMat, outputMat);

            return overlayedImage;
        }
        private Mat CreateOverlayImage(Mat inputMat, Mat outputMat)  
        {
            // Works on a clone so the input Mat keeps its pixels; only channel 1 of each image is
            // used, which in BGR order is green.
            var overlayMat = inputMat.Clone();
            Emgu.CV.Util.VectorOfMat inputChannels = MatHelper.SplitChannels(overlayMat);
            Emgu.CV.Util.VectorOfMat outputChannels = MatHelper.SplitChannels(outputMat);


            // CombineChannels inverts output channel 1 in place before blending, so
            // DrawContoursOnOverlayImage finds contours on that inverted channel; swapping these
            // two calls changes the traced regions.
            CombineChannels(inputChannels, outputChannels, out var combindImage);
            DrawContoursOnOverlayImage(combindImage, outputChannels[1], out var overlayedImage);

            return overlayedImage;
        }

        private void CombineChannels(Emgu.CV.Util.VectorOfMat overlayChannels, Emgu.CV.Util.VectorOfMat outputChannels, out Mat combindImage)
        {
            combindImage = new Mat();

            // After inversion, AddWeighted sets input green to input + 1.5 × inverted output: an
            // output of 255 adds 0, an output of 0 adds 382.5, which saturates to 255 in an 8-bit
            // image.
            CvInvoke.BitwiseNot(outputChannels[1], outputChannels[1]);
            CvInvoke.AddWeighted(overlayChannels[1], 1.0, outputChannels[1], 1.5, 0.0, overlayChannels[1]);

            CvInvoke.Merge(overlayChannels, combindImage);
        }

        private void DrawContoursOnOverlayImage(Mat srcImg, Mat outputChannel, out Mat overlayedImg)
        {
            overlayedImg = srcImg.Clone();

            var contours = new Emgu.CV.Util.VectorOfVectorOfPoint();
            var hierarchy = new Mat();

            // External keeps only outer contours and ChainApproxSimple stores just the end points
            // of straight runs; each contour is drawn in green, 2 pixels thick, on the clone so
            // srcImg is untouched.
            CvInvoke.FindContours(outputChannel, contours, hierarchy, Emgu.CV.CvEnum.RetrType.External, Emgu.CV.CvEnum.ChainApproxMethod.ChainApproxSimple);

            for(int i=0; i<contours.Size; i++)
                CvInvoke.DrawContours(overlayedImg, contours, i, new MCvScalar(0,255,0), 2);
        }

        private void Trainer_BackupSaving()
        {
            // A missing folder, or a null WorkspaceDir since Directory.Exists returns false for
            // null, skips the backup with a fatal log.
            if (!Directory.Exists(Trainer?.WorkspaceDir))
            {
                LogHelper.Fatal("작업 디렉토리 존재하지 않음");
                return;
            }

            var totalGlobalAccuracy = 0.0;
            var totalIou = 0.0;
            var dataCounter = 0;

            // ValidationAll runs with the workspace's BackupValidationSampleRate and calls this
            // lambda per minibatch. Example: two batches of 2 samples at 0.8 and 0.6 accuracy give
            // (1.6 + 1.2) / 4 = 0.7.
            Trainer.ValidationAll(CurrentWorkspace.BackupValidationSampleRate,
                (IDictionary<string, IList<IData>> minibatch, IDictionary<string, IList<float[]>> outputs) =>
                {
                    
                    if (Network != null)
                    {
                       Network.GetLastValidationScore(out var globalAccuracy, out var iou);

                       // Accuracy and IoU are both weighted by the number of samples in the
                       // minibatch (minibatch.Count is the number of tensors).
                       var sampleCount = minibatch.Values.FirstOrDefault()?.Count ?? 0;
                       totalGlobalAccuracy += globalAccuracy * sampleCount;
                       totalIou += iou * sampleCount;
                       dataCounter += sampleCount;
                    }

                });

            var avgGlobalAccuracy = totalGlobalAccuracy / dataCounter;
            // IoU is scaled by 100 for the file name while accuracy is kept as is; epoch 3.5,
            // accuracy 0.7 and IoU 0.65 give backup_3.50_accuracy_(0.70)_iou(65.00).pt.
            var avgIou = (totalIou / dataCounter) * 100;

            var savePath = Path.Combine(ProjectInfo.BackupModelPath, $"backup_{Trainer.CurrentEpoch:0.00}_accuracy_({avgGlobalAccuracy:0.00})_iou({avgIou:0.00}).pt");
            Network?.Save(savePath);
        }


        private void Trainer_TargetEpochReached()
        {
            // Only the service state changes here; Trainer.Stop isn't called, and the Trainer
            // reference stays until the next start replaces it.
            CurrentTrainingState = TrainingState.Stopped;
        }
        /// <summary>
        /// Stops the trainer if there is one and marks the state Stopped; the instance is kept, and
        /// the next StartOrPause builds a new trainer since the state is neither Paused nor
        /// Running.
        /// </summary>
        public void Stop()
        {
            Trainer?.Stop();
            CurrentTrainingState = TrainingState.Stopped;
        }

        private void ShellMessenger_ModelChanged(ProjectInfo projectInfo)
        {
            // A paused session keeps its project, feeders and network so the paused trainer can
            // resume on them; the change is dropped, not deferred.
            if (CurrentTrainingState == TrainingState.Paused) return;
            // The feeders and the service share one ProjectInfo object, so later feeder setups and
            // the backup path all follow the new project.
            TrainFeeder.ProjectInfo = ValidFeeder.ProjectInfo = ProjectInfo = projectInfo;
            SetAugmentableForFeeders(projectInfo.DeepType);
            switch (projectInfo.DeepType)
            {
                case "Segmentation":
                    Network = new SegmentationNet(ProjectInfo, ModelPackService, "CUDA");
                    break;
                case "Classification":
                    Network = new ClassificationNet(ProjectInfo, ModelPackService, "CUDA");
                    break;
                default:
                    // Another deep type (Detection) has no net to train: the project opens, and
                    // StartOrPause does nothing without a network.
                    Network = null;
                    break;
            }

        }
        private void SetAugmentableForFeeders(string deepType)
        {
            // Both feeders share one augmentor instance; another deep type gets none.
            IAugmentable augmentable = deepType switch
            {
                "Segmentation" => new SegmentationAugmentor(),
                "Classification" => new ClassificationAugmentor(),
                _ => null
            };

            TrainFeeder.Augmentable = augmentable;
            ValidFeeder.Augmentable = augmentable;
        }
        private void SetupFeeder(Feeder feeder, string imagePath)
        {
            // Labels also carry a .json info file read as LabelWorld; the tensor names are the
            // InputKey and LabelKey that the validation handlers read back from minibatches.
            feeder.Setup(new List<DataSetDescription>
             {
                 new DataSetDescription
                 {
                     Dir = Path.Combine(imagePath, "inputs"),
                     Extension = ".png",
                     DataType = typeof(SegGrayInputData),
                     TensorName = InputKey
                 },
                 new DataSetDescription
                 {
                     Dir = Path.Combine(imagePath, "labels"),
                     Extension = ".png",
                     DataType = typeof(SegGrayLabelData),
                     InfoExtension = ".json",
                     DataInfoType = typeof(LabelWorld),
                     TensorName = LabelKey,
                     IsLabel = true
                 }
             }
             , 10, true, false);
        }

        #endregion
    }
}
