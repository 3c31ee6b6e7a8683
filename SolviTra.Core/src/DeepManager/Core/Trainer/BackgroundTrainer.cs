/*
 * Runs an endless train, validate and test loop on one background task, pulling each minibatch
 * from a single BackgroundFeeder under one of three string keys. Start creates and launches the
 * task once. Stop, Pause and Resume only flip flags that the loop reads at the top of each pass,
 * so a step that has begun finishes. Training and both validation calls lock the network object,
 * and Save takes the same lock, so a save lands between network calls. Counters record how many
 * steps of each kind ran since Start.
 */
namespace SolviTra.Core.DeepManager.Core.Trainer
{
    using global::DeepManager.Trainer;
    using System;
    using System.Collections.Generic;
    using System.Threading;
    using System.Threading.Tasks;
    using SolviTra.Core.Infrastructure.Logging;
    using SolviTra.Core.NN.Nets;
    using SolviTra.Core.NN.Nets.Common;
    using SolviTra.Core.NN.Trainer;
    using static global::DeepManager.Trainer.TrainerBase;
    using INeural = SolviTra.Core.NN.Nets.INeuralNet;

    /// <summary>
    /// Trains on a background task from one keyed feeder, running a validation and a test minibatch
    /// after each training step.
    /// </summary>
    public class BackgroundTrainer : ITrainer
    {
        private bool disposedValue;
        /// <summary>
        /// Step counters, reset by Start. _trainCount is handed to Trained before it is
        /// incremented, so the first step reports 0.
        /// </summary>
        private long _trainCount = 0;
        private long _validCount = 0;
        private long _testCount = 0;

        // Setting
        public bool   IsPaused        { get; private set; } = false;
        public bool   IsStopped       { get; private set; } = false;
        /// <summary>
        /// Samples requested per NextMinibatch call. It is read on every call, so a change takes
        /// effect at the next step.
        /// </summary>
        public int    MinibatchSize   { get; set; } = 1;        
        
        // Debug
        public IList<string> DebugTensorNames { get; } = new List<string>();

        /// <summary>
        /// Keys that select the test, training and validation data within the one feeder; each
        /// NextMinibatch call in the loop passes one of them.
        /// </summary>
        private string TestKey { get; } = "TestSet";
        private string TrainKey { get; } = "TrainSet";
        private string ValidKey { get; } = "ValidSet";

        public BackgroundTrainer(INeural network, BackgroundFeeder backgroundFeeder)
        {
            Network   = network;
            BackgroundFeeder = backgroundFeeder;
        }

        /// <summary>
        /// These events are raised synchronously on the training task's thread, so the loop waits
        /// for every handler before it continues.
        /// </summary>
        public event TrainedEventHandler?   Trained;
        public event ValidatedEventHandler? Validated;
        public event TestedEventHandler? Tested;
        public event BackupSavingEventHandler? BackupSaving;
        /// <summary>
        /// TargetEpochReachedEventHandler is not declared in this class; it resolves to
        /// TrainerBase's nested delegate through the using static directive.
        /// </summary>
        public event TargetEpochReachedEventHandler? TargetEpochReached;
        private INeural Network  { get; }
        private BackgroundFeeder BackgroundFeeder { get; }
        /// <summary>
        /// Null until the first Start. Nothing in this class sets it back, so once set it marks
        /// that a run has been launched.
        /// </summary>
        private Task? TrainingTask { get; set; }

        /// <summary>
        /// 디버깅용 delegate 모델
        /// 
        /// 호출되는 함수에서 사용자가 원하는 로직을 구현함.
        /// </summary>
        public delegate void EvaluateDelegate(IDictionary<string, IList<IData>> minibatch, IDictionary<string, IList<float[]>> outputs);

        /// <summary>
        /// trainCount is a double while the counter is a long; the value is converted implicitly at
        /// the Invoke call.
        /// </summary>
        public delegate void TrainedEventHandler(IDictionary<string, IList<IData>> minibatch, double trainCount);

        public delegate void ValidatedEventHandler(IDictionary<string, IList<IData>> minibatch, IDictionary<string, IList<float[]>> outputs);

        public delegate void TestedEventHandler(IDictionary<string, IList<IData>> minibatch, IDictionary<string, IList<float[]>> outputs);

        public delegate void BackupSavingEventHandler();

        /// <summary>
        /// Returns false with no side effects while TrainingTask exists, which includes after Stop
        /// or after the loop has ended. Counters and flags are reset before Task.Start, so the loop
        /// never starts with a stale IsStopped.
        /// </summary>
        public bool Start()
        {
            if (TrainingTask == null)
            {
                (_trainCount, _validCount, _testCount) = (0, 0, 0);
                TrainingTask = new Task(TrainingTaskAction);
                IsPaused = false;
                IsStopped = false;
                TrainingTask.Start();
                return true;
            }
            else
                return false;
        }

        /// <summary>
        /// Only sets the flag and does not wait for the task. The loop sees it before its next
        /// pass, after the current step and its events complete.
        /// </summary>
        public bool Stop()
        {
            IsStopped = true;

            return true;
        }

        /// <summary>
        /// The loop checks IsPaused only between steps, then sleeps in 500 ms slices until Resume
        /// or Stop.
        /// </summary>
        public bool Pause()
        {
            IsPaused = true;
            return true;
        }

        /// <summary>
        /// Resume clears IsPaused, so the loop takes its next step within 500 ms.
        /// </summary>
        public bool Resume()
        {
            IsPaused = false;
            return true;
        }

        // Saves the network between steps, under the same lock as training.
        public void Save(string fileName)
        {
            lock (Network)
            {
                Network.Save(fileName);
            }
        }

        private void TrainingTaskAction()
        {
            // Each pass is either one 500 ms sleep or one full step: train, validate, then test.
            while (IsStopped == false)
            {
                if (IsPaused)
                {
                    Thread.Sleep(500);
                }
                else
                {
                    try
                    {
                        double lossValue = 0;

                        // A null minibatch sends the loop straight to its next pass without
                        // sleeping, and no counter or event changes.
                        var minibatch = BackgroundFeeder.NextMinibatch(MinibatchSize, TrainKey);

                        if (minibatch == null)
                            continue;

                        // The lock is released between training and validation, so Save can run in
                        // that gap.
                        lock (Network)
                        {
                            Network.Train(minibatch, out lossValue);
                        }

                        // Trained reports only steps whose loss is at most 1e-10, since its
                        // handler gives each image its own label; validation and test, which
                        // compare the outputs with the labels, follow every step.
                        if (lossValue <= 0.0000000001)
                        {
                            Trained?.Invoke(minibatch, _trainCount);
                        }

                        _trainCount++;

                        var minibatchValidation = BackgroundFeeder.NextMinibatch(MinibatchSize, ValidKey);
                        IDictionary<string, IList<float[]>> outputDataValidation = new Dictionary<string, IList<float[]>>();

                        // A null validation minibatch ends the pass here, so the test step and
                        // _testCount are skipped as well.
                        if (minibatchValidation == null)
                            continue;

                        lock (Network)
                        {
                            // Validation receives DebugTensorNames and assigns
                            // outputDataValidation through out, replacing the empty dictionary
                            // created above.
                            Network.Validation(minibatchValidation, DebugTensorNames, out outputDataValidation);
                        }

                        // 디버깅용 event 전달
                        Validated?.Invoke(minibatchValidation, outputDataValidation);
                        _validCount++;

                        Network.GetLastValidationScore(out var lastValidationLossValue, out var lastValidationMetricValue);

                        // Test Key 데이터를 분석하여 결과 출력
                        var minibatchTest = BackgroundFeeder.NextMinibatch(MinibatchSize, TestKey);
                        IDictionary<string, IList<float[]>> outputDataTest = new Dictionary<string, IList<float[]>>();

                        lock (Network)
                        {
                            Network.Validation(minibatchTest, DebugTensorNames, out outputDataTest);
                        }

                        // 디버깅용 event 전달
                        Tested?.Invoke(minibatchTest, outputDataTest);
                        _testCount++;
                    }
                    catch (Exception ex)
                    {
                        // Any exception from the feeder, the network or a handler is wrapped and
                        // rethrown. That ends the loop and faults TrainingTask while IsStopped
                        // stays false.
                        throw new NotImplementedException($"BackgroundTrainer.TrainingTaskAction(). {ex}");
                    }

                }
            }
        }


        /// <summary>
        /// Only records that disposal happened; a second call finds disposedValue set and returns.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (!disposedValue)
            {
                if (disposing)
                {

                }

                disposedValue = true;
            }
        }

        public void Dispose()
        {
            Dispose(disposing: true);
            GC.SuppressFinalize(this);
        }
    }
}
