/*
 * Runs a test loop on a background task that answers messages from a ComFeeder: each turn takes
 * the next minibatch, runs the network on it and writes the results back through the same feeder.
 * It shares IsPaused, IsStopped, TestedImageIndex, Network and the status event with TesterBase,
 * whose Stop and Pause steer this loop.
 */
using Emgu.CV;
using SolviTra.Core.DeepManager.Core.Infomation;
using SolviTra.Core.NN.Nets;
using SolviTra.Core.NN.Trainer;

namespace SolviTra.Core.NN.Tester
{    public class ComTesterBase : TesterBase
    {
        public ComTesterBase(INeuralNet network, IFeeder feeder, ProjectInfo projectInfo) : base(network, feeder, projectInfo)
        {
        }

        /// <summary>
        /// Hides TesterBase.Start instead of overriding it, so only a call through a ComTesterBase
        /// reference runs this loop; a call through a TesterBase reference runs the base loop.
        /// </summary>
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

                        // Only a ComFeeder is served; with any other feeder a turn does no work.
                        switch (TestFeeder)
                        {
                            case ComFeeder comFeeder:

                                var minibatch = comFeeder.NextMinibatch();
                                // Paused while waiting: the message is answered once resumed.
                                while (IsPaused && !IsStopped) Thread.Sleep(10);
                                // Stopped while waiting: the empty list gets no answer.
                                if (IsStopped) break;
                                // The break above leaves only the switch; the while condition then
                                // sees IsStopped and ends the loop.
                                List<float[]> resultList;
                                // The lock keeps other code that locks this network out while
                                // testing and writing the answer.
                                lock (Network)
                                {
                                    Network.Test(minibatch, out resultList);
                                    comFeeder.Write(resultList);
                                }
                                // Counts the answered messages; the pipe test answers until it is
                                // stopped, whatever the loaded test images.
                                TestedImageIndex++;
                                OnTestStatusChanged($"Com Testing... ({TestedImageIndex})");
                                break;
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
    }
}
