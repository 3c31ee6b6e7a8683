/*
 * Runs one test pass over a feeder's minibatches on a background task and reports progress through
 * events. Start launches the loop once, and Pause, Resume and Stop only set flags the loop reads.
 * Each turn takes a minibatch of MinibatchSize, runs Network.Validation under a lock on Network,
 * raises MinibatchTested, adds the minibatch's image count to TestedImageIndex and raises
 * TestStatusChanged. When that count equals the project's test image count, the loop sets
 * IsStopped and raises TestFinished.
 */
using Emgu.CV;
using MathNet.Numerics.Statistics;
using SolviTra.Core.DeepManager.Core.Infomation;
using SolviTra.Core.NN.Nets;
using SolviTra.Core.NN.Nets.Common;
using SolviTra.Core.NN.Trainer;

namespace SolviTra.Core.NN.Tester
{
    public class TesterBase : ITester, IDisposable
    {
        #region Delegate



        /// <summary>
        /// Raised on the testing task's thread after each minibatch, with the minibatch and the
        /// outputs Validation produced for it.
        /// </summary>
        public delegate void MinibatchTestedEventHandler(IDictionary<string, IList<IData>> minibatch, IDictionary<string, IList<float[]>> outputs);
        public event MinibatchTestedEventHandler MinibatchTested;

        public delegate void TestFinishedEventHandler();
        /// <summary>
        /// Raised once, on the testing thread, when TestedImageIndex reaches the test image count;
        /// a stopped test does not raise it.
        /// </summary>
        public event TestFinishedEventHandler TestFinished;

        public delegate void TestStatusChangedEventHandler(string msg);
        /// <summary>
        /// Carries the progress text after every minibatch and the finish text at the end.
        /// </summary>
        public event TestStatusChangedEventHandler TestStatusChanged;
        #endregion

        #region Properties
        public bool IsPaused { get; set; } = false;

        public bool IsStopped { get; set; } = false;

        /// <summary>
        /// Passed to NextMinibatch; TestedImageIndex rises by the images each minibatch holds.
        /// </summary>
        public int MinibatchSize { get; set; } = 1;

        /// <summary>
        /// Here it counts tested images, and the pass ends when it reaches the test image count.
        /// </summary>
        public int TestedImageIndex { get; set; } = 0;


        public IDictionary<string, IList<IData>> TestList { get; set; } = new Dictionary<string, IList<IData>>();

        /// <summary>
        /// Handed to Network.Validation for every minibatch.
        /// </summary>
        public IList<string> DebugTensorNames { get; } = new List<string>();
        #endregion
        public TesterBase(INeuralNet network, IFeeder testFeeder, ProjectInfo projectInfo)
        {
            ProjectInfo = projectInfo;
            Network = network;
            TestFeeder = testFeeder;
        }
        public INeuralNet Network { get; }

        public IFeeder TestFeeder { get; }

        public ProjectInfo ProjectInfo { get; }

        /// <summary>
        /// Set by Start; because the class does not reset it, later Start calls return false.
        /// </summary>
        public Task TestingTask { get; set; }

        #region Method        
        public bool Start()
        {

            if (TestingTask == null)
            {
                TestingTask = new Task(TestingTaskAction);
                // Clearing the flags before the task starts keeps an earlier Pause or Stop from
                // halting it at once.
                IsPaused = false;
                IsStopped = false;

                TestingTask.Start();

                return true;
            }

            return false;
        }

        /// <summary>
        /// Stop and Pause take effect before the next minibatch; a stopped test does not restart.
        /// Stop also stops the feeder, so a test waiting for a minibatch ends too.
        /// </summary>
        public bool Stop()
        {
            IsStopped = true;
            (TestFeeder as Feeder)?.Stop();
            (TestFeeder as ComFeeder)?.Stop();
            // Always returns true; the loop itself ends only once its current turn completes.
            return true;
        }

        protected void OnTestStatusChanged(string msg) => TestStatusChanged?.Invoke(msg);

        public bool Pause()
        {
            // While paused the loop sleeps in 500 ms steps, so after Resume it can take up to that
            // long to continue.
            IsPaused = true;
            return true;
        }

        public bool Resume()
        {
            IsPaused = false;
            return true;
        }

        private void TestingTaskAction()
        {
            while (IsStopped == false)
            {
                if (IsPaused)
                    Thread.Sleep(500);
                else
                {
                    try
                    {

                        var minibatch = TestFeeder.NextMinibatch(MinibatchSize);
                        // Stopped while waiting: the feeder handed back nothing to test.
                        if (IsStopped) break;

                        IDictionary<string, IList<float[]>> networkOutputs = new Dictionary<string, IList<float[]>>();

                        // Locking Network serializes this call with other code that locks the same
                        // network, such as ComTesterBase's loop.
                        lock (Network)
                        {
                            Network.Validation(
                                minibatch,
                                DebugTensorNames,
                                out networkOutputs);
                        }
                        // Handlers run on the testing thread and delay the next minibatch until
                        // they return.
                        MinibatchTested?.Invoke(
                            minibatch,
                            networkOutputs);

                        // The last minibatch of a pass may hold fewer images than MinibatchSize.
                        TestedImageIndex += minibatch.Values.FirstOrDefault()?.Count ?? 0;
                        int i = TestedImageIndex;
                        int all = TestFeeder.ProjectInfo.TestImageInfos.Count;
                        // For example, 30 of 120 images gives 25.0; with no test images the float
                        // division yields NaN or infinity rather than throwing.
                        float percent = (float)i / all * 100;

                        TestStatusChanged?.Invoke($"Testing... ({i}/{all}) [{percent:0.0}%]");

                        // The check is equality, so the added counts must land exactly on the
                        // total for the pass to finish.
                        if (TestFeeder.ProjectInfo.TestImageInfos.Count == TestedImageIndex)
                        {
                            IsStopped = true;
                            TestStatusChanged?.Invoke($"Test Finish! ({TestedImageIndex}/{TestFeeder.ProjectInfo.TestImageInfos.Count}) [{percent:0.0}%]");
                            TestFinished?.Invoke();
                        }
                    }
                    catch (Exception ex)
                    {
                        // Any failure faults TestingTask, with the original exception text in the
                        // message, and ends the loop.
                        throw new NotImplementedException($"TesterBase.TestingTaskAction(). {ex}");
                    }
                }
            }
        }

        #endregion

        #region IDisposable Support
        private bool disposedValue;
        /// <summary>
        /// Only marks the object as disposed; it does not stop the task or release the network or
        /// feeder.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (!disposedValue)
            {
                disposedValue = true;
            }
        }
        public void Dispose()
        {
            Dispose(disposing: true);
            GC.SuppressFinalize(this);
        }
        #endregion
    }
}
