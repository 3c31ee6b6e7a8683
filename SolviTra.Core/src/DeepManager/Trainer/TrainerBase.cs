/*
 * Trains a network on a background task from a training feeder, counting progress in epochs: each
 * minibatch adds MinibatchSize / TrainFeeder.BatchSize to CurrentEpoch. As CurrentEpoch crosses
 * successive multiples of ValidationPerBatch and BackupPerBatch, the loop validates one minibatch
 * from the validation feeder and raises BackupSaving. Once CurrentEpoch exceeds TargetEpoch, it
 * raises TargetEpochReached and exits. Start, Stop, Pause and Resume set flags that are read
 * between steps. Every network call locks the network object, so Save and ValidationAll only
 * interleave with the loop between its calls.
 */
namespace DeepManager.Trainer
{
    using System;
    using System.Collections.Generic;
    using System.Threading;
    using System.Threading.Tasks;
    using SolviTra.Core.Infrastructure.Logging;
    using SolviTra.Core.NN.Nets;
    using SolviTra.Core.NN.Nets.Common;
    using SolviTra.Core.NN.Trainer;
    using INeural = SolviTra.Core.NN.Nets.INeuralNet;
    public class TrainerBase : ITrainer
    {
        private bool disposedValue;
        /// <summary>
        /// Both intervals are in epochs and default to 1, meaning one validation and one backup per
        /// epoch. The setters clamp them from below.
        /// </summary>
        private double _backupPerBatch = 1;
        private double _validationPerBatch = 1;
        /// <summary>
        /// Steps since Start, passed as the iteration argument of MinibatchTrained.
        /// </summary>
        private long _trainCount = 0;
        public TrainerBase(INeural network, Feeder trainFeeder, Feeder validFeeder)
        {
            Network   = network;
            TrainFeeder = trainFeeder;
            ValidFeeder = validFeeder;
        }
        public event MinibatchTrainedEventHandler?  MinibatchTrained;
        public event MinibatchValidatedEventHandler? MinibatchValidated;
        public event BackupSavingEventHandler? BackupSaving;
        public event TargetEpochReachedEventHandler? TargetEpochReached;
        private INeural Network  { get; }
        private Feeder TrainFeeder { get; }
        private Feeder ValidFeeder { get; }
        public Task? TrainingTask { get; private set; }

        // Setting
        public bool   IsPaused        { get; private set; } = false;
        public bool   IsStopped       { get; private set; } = false;
        public int    MinibatchSize   { get; set; } = 1;        
        public string WorkspaceDir    { get; set; } = string.Empty;
        /// <summary>
        /// Pause after each completed training step; 0 turns it off.
        /// </summary>
        public int    SleepTimeMs     { get; set; } = 0;
        /// <summary>
        /// May be set before Start to continue a run. The loop derives its first validation and
        /// backup thresholds from it, and Start does not reset it.
        /// </summary>
        public double CurrentEpoch    { get; set; } = 0;
        public double TargetEpoch     { get; set; } = 0;
        public double BackupPerBatch  
        { 
            get => _backupPerBatch;
            // Clamps the interval to one minibatch's share of an epoch. Example: MinibatchSize 32
            // and TrainFeeder.BatchSize 1000 give a minimum of 0.032, so setting 0.01 stores
            // 0.032. The minimum uses MinibatchSize as it stands at this set, and the early return
            // compares the request with the stored, possibly clamped, value.
            set
            {
                if (_backupPerBatch == value) return;
                
                _backupPerBatch = value;

                var minValue = (double)MinibatchSize / TrainFeeder.BatchSize;

                if (_backupPerBatch < minValue)
                {
                  _backupPerBatch = minValue;
                }
            }
        }

        public double ValidationPerBatch
        {
            get => _validationPerBatch;
            // Same clamp as BackupPerBatch, also measured against the training feeder's BatchSize,
            // because CurrentEpoch advances by training steps.
            set
            {
                if (_validationPerBatch == value) return;

                _validationPerBatch = value;

                var minValue = (double)MinibatchSize / TrainFeeder.BatchSize;

                if (_validationPerBatch < minValue)
                {
                  _validationPerBatch = minValue;
                }
            }
        }

        // Debug
        public IList<string> DebugTensorNames { get; } = new List<string>();

        /// <summary>
        /// 디버깅용 delegate 모델
        /// 
        /// 호출되는 함수에서 사용자가 원하는 로직을 구현함.
        /// </summary>
        public delegate void EvaluateDelegate(IDictionary<string, IList<IData>> minibatch, IDictionary<string, IList<float[]>> outputs);

        /// <summary>
        /// iteration is the step count before its increment, and epoch is CurrentEpoch after this
        /// step's increment.
        /// </summary>
        public delegate void MinibatchTrainedEventHandler(IDictionary<string, IList<IData>> minibatch, double loss, double iteration, double epoch);

        public delegate void MinibatchValidatedEventHandler(IDictionary<string, IList<IData>> minibatch, IDictionary<string, IList<float[]>> outputs);

        public delegate void BackupSavingEventHandler();

        public delegate void TargetEpochReachedEventHandler();
        public bool Start()
        {
            // Runs only when no task exists. TrainingTask is never cleared, so later calls return
            // false, even after Stop or after TargetEpochReached.
            if (TrainingTask == null)
            {
                _trainCount = 0;
                TrainingTask = new Task(TrainingTaskAction);
                IsPaused = false;
                IsStopped = false;
                TrainingTask.Start();

                return true;
            }
            else
                return false;
        }

        public bool Stop()
        {
            // Sets the flag and calls ResetBufferIndex on both feeders at once, without waiting
            // for the loop, which finishes its current step before exiting.
            IsStopped = true;

            TrainFeeder.ResetBufferIndex();
            ValidFeeder.ResetBufferIndex();

            return true;
        }

        public bool Pause()
        {
            IsPaused = true;
            return true;
        }

        public bool Resume()
        {
            IsPaused = false;
            return true;
        }

        /// <summary>
        /// Saves the network between steps, under the same lock as training.
        /// </summary>
        public void Save(string fileName)
        {
            lock (Network)
            {
                Network.Save(fileName);
            }
        }

        private void TrainingTaskAction()
        {
            // 다음에 Backup을 하기 위한 Epoch 정보
            int nextBackupIndex = (int)(CurrentEpoch / BackupPerBatch);
            // The indices count intervals already passed, so a continued run does not fire at
            // once. Example: CurrentEpoch 2.5 with ValidationPerBatch 1 gives nextValidIndex 2, so
            // the first validation waits until CurrentEpoch reaches 3.
            int nextValidIndex = (int)(CurrentEpoch / ValidationPerBatch);
            // Computed once per run. Changing MinibatchSize mid-run changes how many samples are
            // drawn but not the epoch increment.
            var epochPerMinibatch = (double)MinibatchSize / TrainFeeder.BatchSize;

            while (IsStopped == false)
            {
                if (IsPaused)
                {
                    Thread.Sleep(500);
                }
                else
                {
                    // The check is strict and comes before the step, so the step that first moves
                    // CurrentEpoch past TargetEpoch still runs. Example: TargetEpoch 1 at 0.25 per
                    // step reaches exactly 1.0 after four steps, a fifth brings 1.25, and the next
                    // pass raises the event and breaks. Breaking leaves IsStopped false.
                    if (CurrentEpoch > TargetEpoch)
                    {
                        TargetEpochReached?.Invoke();
                        break;
                    }

                    try
                    {
                        var minibatch = TrainFeeder.NextMinibatch(MinibatchSize);

                        // Retries at once, skipping SleepTimeMs and leaving CurrentEpoch
                        // unchanged.
                        if (minibatch == null)
                            continue;

                        double loss;
                        lock (Network)
                        {
                            Network.Train(minibatch, out loss);
                        }

                        CurrentEpoch += epochPerMinibatch;       
                        
                        MinibatchTrained?.Invoke(minibatch, loss, _trainCount, CurrentEpoch);
                        // The step is counted after the event, so the first report carries
                        // iteration 0. The checks below fire on the first step that reaches the next
                        // multiple of ValidationPerBatch or BackupPerBatch epochs.
                        _trainCount++;

                        // Validation Dataset으로 검증
                        if (CurrentEpoch >= (nextValidIndex + 1) * ValidationPerBatch)
                        {
                            // At most one validation runs per step, since nextValidIndex advances
                            // by one. The setter's clamp keeps a step from spanning more than one
                            // interval while MinibatchSize is unchanged.
                            var minibatchValidation = ValidFeeder.NextMinibatch(MinibatchSize);
                            IDictionary<string, IList<float[]>> outputDataDebug = new Dictionary<string, IList<float[]>>();

                            lock (Network)
                            {
                                Network.Validation(minibatchValidation, DebugTensorNames, out outputDataDebug);
                            }

                            nextValidIndex++;

                            // 디버깅용 event 전달
                            MinibatchValidated?.Invoke(minibatchValidation, outputDataDebug);
                        }
                        
                        // Weight 백업 저장 event 전달
                        if (CurrentEpoch >= (nextBackupIndex + 1) * BackupPerBatch)
                        {
                            // The handler runs while the network lock is held, so no other locked
                            // network call in this class can run during it. Monitor locks are
                            // reentrant, so a handler that calls Save on this thread does not
                            // block.
                            lock (Network)
                            {
                                BackupSaving?.Invoke();
                            }

                            nextBackupIndex++;
                        }

                        if (SleepTimeMs > 0)
                        {
                            System.Threading.Thread.Sleep(SleepTimeMs);
                        }
                    }
                    catch (Exception ex)
                    {
                        // Wrapping and rethrowing ends the loop and faults TrainingTask. IsStopped
                        // stays false, and Start still returns false afterwards.
                        throw new NotImplementedException($"TrainerBase.TrainingTaskAction(). {ex}");
                    }

                }
            }
        }

        public void ValidationAll(double backupValidationSampleRate, EvaluateDelegate? evaluateDelegate)
        {
            // Accepts sample rates from 0.05 to 1.0 inclusive. Any other rate is logged at Fatal
            // level, and the method returns before the feeder is touched.
            if (backupValidationSampleRate < 0.05 || backupValidationSampleRate > 1.0)
            {
                LogHelper.Fatal($"TrainerBase: ValidationAll: 잘못된 BackupValidationSampleRate = {backupValidationSampleRate:0.00}");
                return;
            }

            // Feedable 정보 임시 저장 및 validation set을 위한 임시 설정 (0.1 => 10%)
            var oldFeedables = ValidFeeder.CopyFeedables();
            ValidFeeder.SetFeedables(backupValidationSampleRate);
            ValidFeeder.ResetBufferIndex();

            // varidation rate에 따라 validation 실행
            for (double iter = 0.0; iter < backupValidationSampleRate; iter = iter + (double)MinibatchSize / ValidFeeder.BatchSize)
            {
                // iter advances by one minibatch's share of ValidFeeder.BatchSize until it reaches
                // the rate. Example: MinibatchSize 125, BatchSize 1000 and rate 0.5 step iter
                // through 0, 0.125, 0.25 and 0.375, so four minibatches are validated.
                var minibatchValidation = ValidFeeder.NextMinibatch(MinibatchSize);
                IDictionary<string, IList<float[]>> outputDataDebug = new Dictionary<string, IList<float[]>>();

                // Each minibatch takes the lock separately, so training steps may run between
                // them.
                lock (Network)
                {
                    Network.Validation(minibatchValidation, DebugTensorNames, out outputDataDebug);
                }
                
                // 평가 결과 
                evaluateDelegate?.Invoke(minibatchValidation, outputDataDebug);
            }

            // Feedable 정보 원복        
            ValidFeeder.SetFeedables(oldFeedables);
        }

        /// <summary>
        /// Only the two minibatch events are cleared; BackupSaving and TargetEpochReached keep
        /// their handlers. A repeated call finds disposedValue set and does nothing.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (!disposedValue)
            {
                if (disposing)
                {
                    MinibatchTrained   = null;
                    MinibatchValidated = null;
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
