/*
 * Loads a segmentation or classification network and drives a background trainer over it, turning
 * trainer callbacks into predicted labels on the project's image list. StartOrPause needs a
 * Network set by ModelLoad and does nothing while Network is null. Each call then either starts a
 * fresh trainer or pauses the running one, and every change is published through
 * BackModelStateChanged. The trainer's Trained, Validated and Tested events feed one update
 * routine. That routine writes a predicted label on the image info and posts the list refresh to
 * the UI thread. The feeder is created once per service, and its classified map is reset whenever
 * the shell reports a model change.
 */
using Avalonia.Threading;
using SolviTra.Core.DeepManager.Core.Infomation;
using SolviTra.Core.DeepManager.Core.Trainer;
using SolviTra.Core.DeepManager.Models;
using SolviTra.Core.DeepManager.Shell.Controls;
using SolviTra.Core.NN.Data;
using SolviTra.Core.NN.Infomation;
using SolviTra.Core.NN.Nets;
using SolviTra.Core.NN.Nets.Common;
using SolviTra.Core.NN.Services;
using SolviTra.Core.NN.Trainer;
using static SolviTra.Core.NN.Trainer.BackgroundFeeder;



namespace SolviTra.Core.DeepManager.Service
{
    public class DataSetService
    {
        #region Constructors

        /// <summary>
        /// The feeder is built from the same ProjectInfo. Subscribing to ModelChanged here means
        /// the feeder's classified map is reset on every model change for the service's lifetime.
        /// </summary>
        public DataSetService(ShellMessenger shellMessenger, ProjectInfo projectInfo, ModelPackService modelPackService)
        {
            this.ShellMessenger = shellMessenger;
            this.ProjectInfo = projectInfo;
            this.ModelPackService = modelPackService;
            BackgroundFeeder = new BackgroundFeeder(ProjectInfo);

            ShellMessenger.ModelChanged += ShellMessenger_ModelChanged;
        }

        #endregion

        #region Variables

        /// <summary>
        /// Running is set when a trainer starts and Paused when it is paused; Stopped is the
        /// state before the first start.
        /// </summary>
        public enum BackModelState
        {
            Running,
            Paused,
            Stopped,
        }
        public delegate void BackModelStateChangedEventHandler(BackModelState backModelState);
        public event BackModelStateChangedEventHandler BackModelStateChanged;

        /// <summary>
        /// Assigning this public backing field directly bypasses the setter below, so
        /// BackModelStateChanged is not raised.
        /// </summary>
        public BackModelState _currentBackModelState = BackModelState.Stopped;
        /// <summary>
        /// Holds the result of the network's Load call; ModelLoad itself returns true even when
        /// this is false.
        /// </summary>
        public bool IsModelLoaded { get; private set; } = false;
        public INeuralNet Network { get; private set; } = null;

        private BackgroundTrainer BackgroundTrainer { get; set; } = null;

        /// <summary>
        /// Dictionary keys used to pull inputs, labels and outputs out of the trainer's minibatch
        /// and output maps.
        /// </summary>
        public string InputKey { get; } = "input";
        public string LabelKey { get; } = "label";

        public string OutputKey { get; } = "output";

        #endregion

        #region Properties

        private ShellMessenger ShellMessenger { get; set; }
        private ProjectInfo ProjectInfo { get; set; }
        private ModelPackService ModelPackService { get; set; }

        private BackgroundFeeder BackgroundFeeder { get; }
        public BackModelState CurrentBackModelState
        {
            get => _currentBackModelState;
            // Raises BackModelStateChanged only on an actual change, so setting Paused twice
            // notifies once.
            private set
            {
                if (_currentBackModelState == value)
                    return;

                _currentBackModelState = value;
                BackModelStateChanged?.Invoke(_currentBackModelState);
            }
        }

        #endregion

        #region Method

        /// <summary>
        /// Picks the network type from ProjectInfo.DeepType, builds it with "CUDA", loads the
        /// weights and fills the color map. Any failure, including an unknown DeepType, is rethrown
        /// as NotImplementedException carrying the original exception text. Network is replaced as
        /// soon as the new instance is created, even if Build or Load then fails.
        /// </summary>
        public bool ModelLoad(string modelPath)
        {
            try
            {
                switch (ProjectInfo.DeepType)
                {
                    case "Segmentation":
                        Network = new SegmentationNet(ProjectInfo, ModelPackService, "CUDA");
                        break;
                    case "Classification":
                        Network = new ClassificationNet(ProjectInfo, ModelPackService, "CUDA");
                        break;
                    default:
                        throw new NotImplementedException();
                }

                if (Network is INeuralNet inet)
                {
                    inet.Build();
                    this.IsModelLoaded = inet.Load(modelPath, out _, true);

                    // Class ids run from -1 ("-") to Count-2, so the loop stops one short of Count.
                    for (int i = 0; i < ProjectInfo.ClassesInfoList.Count - 1; i++)
                    {
                        // Class colors map to 1-based indices; with class ids 0,1,2, colors 0,1,2
                        // map to 1,2,3, leaving 0 for no class.
                        inet.ColorMap[ClassInfoList.i2Color[i]] = i + 1;
                    }
                }
                else
                    throw new Exception();
            }
            catch (Exception ex)
            {
                throw new NotImplementedException($"DataSetService.ModelLoad(). {ex}");
            }

            // Returns true whenever no exception escapes; IsModelLoaded tells whether Load itself
            // succeeded.
            return true;
        }

        public void StartOrPause()
        {
            if (Network == null)
                return;

            // Stopped or Paused both start a new trainer with the network just loaded; a paused
            // trainer is stopped first, so its loop ends and its events no longer come.
            if (CurrentBackModelState != BackModelState.Running)
            {
                try
                {
                    // The feeder's grouping task is started before the trainer is created, on
                    // every start or resume.
                    BackgroundFeeder.GroupClassificationTaskRun();

                    BackgroundTrainer?.Stop();
                    BackgroundTrainer = new BackgroundTrainer(Network, BackgroundFeeder);
                    BackgroundTrainer.Trained += BackgroundTrainer_Trained;
                    BackgroundTrainer.Validated += BackgroundTrainer_Validated;
                    BackgroundTrainer.Tested += BackgroundTrainer_Tested;
                    BackgroundTrainer.BackupSaving += BackgroundTrainer_BackupSaving;

                    // If Start reports failure, the new trainer stays assigned and subscribed but
                    // the state is left unchanged, so the next call tries again.
                    if (!BackgroundTrainer.Start())
                    {
                        return;
                    }

                    CurrentBackModelState = BackModelState.Running;
                }
                catch (Exception ex)
                {
                    throw new NotImplementedException($"DataSetService.StartOrPause(). {ex}");
                }
            }
            else
            {
                // The state becomes Paused, and a later call builds a new trainer rather than
                // resuming this one.
                BackgroundTrainer?.Pause();

                CurrentBackModelState = BackModelState.Paused;
            }
        }

        private void ShellMessenger_ModelChanged(ProjectInfo projectInfo)
        {
            BackgroundFeeder.ClassifiedMapInit();
        }

        private void BackgroundTrainer_BackupSaving()
        {
        }

        /// <summary>
        /// Checks one tested sample by comparing the output vector's argmax with the first float of
        /// the label output. Only a match updates the image's predicted label, and only the first
        /// entry of each list is read. Example: output [0.1, 0.8, 0.1] gives 1, so a label of 1.0
        /// counts as a match.
        /// </summary>
        private void BackgroundTrainer_Tested(IDictionary<string, IList<IData>> minibatch, IDictionary<string, IList<float[]>> outputs)
        {
            if (!(minibatch.Count == 1)) new Exception("일단 미니배치 한개만 동작하도록");

            IData input = minibatch[InputKey].First();
            int predictedValue = MaxIndex(outputs[OutputKey].First());
            float labelValue = outputs[LabelKey].First().First();

            if (predictedValue == labelValue)
            {
                ImageInfoListDetectedLabelUpdate(input);
            }
        }

        /// <summary>
        /// Same check as the Tested handler, applied to validation results.
        /// </summary>
        private void BackgroundTrainer_Validated(IDictionary<string, IList<IData>> minibatch, IDictionary<string, IList<float[]>> outputs)
        {
            if (!(minibatch.Count == 1)) new Exception("일단 미니배치 한개만 동작하도록");

            IData input = minibatch[InputKey].First();
            int predictedValue = MaxIndex(outputs[OutputKey].First());
            float labelValue = outputs[LabelKey].First().First();

            if (predictedValue == labelValue)
            {
                ImageInfoListDetectedLabelUpdate(input);
            }
        }

        /// <summary>
        /// Every input of a training minibatch is updated, with no comparison against outputs.
        /// </summary>
        private void BackgroundTrainer_Trained(IDictionary<string, IList<IData>> minibatch, double trainCount)
        {
            var inputs = minibatch[InputKey];

            foreach (IData input in inputs)
            {
                ImageInfoListDetectedLabelUpdate(input);
            }
        }

        /// <summary>
        /// Inputs that are not SegGrayInputData are skipped. The predicted label text comes from
        /// the class of the first LabelInfo, so an image with no LabelInfos makes First throw.
        /// </summary>
        private void ImageInfoListDetectedLabelUpdate(IData input)
        {
            if (!(input is SegGrayInputData siData)) return;

            siData.ImageInfo.AiLabelPredict = ClassInfoList.i2s[siData.ImageInfo.LabelInfos.First().Class];

            // The trainer raises its events on its own thread; the list and its rows are updated
            // on the UI thread.
            Dispatcher.UIThread.Post(() => ProjectInfo.ImageInfoList.AiLabelUpdate(siData.ImageInfo));
        }

        /// <summary>
        /// Returns the index of the largest value, keeping the first one on ties: [0.2, 0.7, 0.7]
        /// gives 1. An empty array throws at values[0].
        /// </summary>
        private int MaxIndex(float[] values)
        {
            int maxIndex = 0;
            float maxValue = values[0];

            for (int i = 1; i < values.Length; i++)
            {
                if (values[i] > maxValue)
                {
                    maxValue = values[i];
                    maxIndex = i;
                }
            }
            return maxIndex;
        }
        #endregion

    }

}
