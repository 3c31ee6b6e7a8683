using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using SolviTra.Core.DeepManager.Core.Infomation;
using SolviTra.Core.NN.Data;
using SolviTra.Core.NN.Infomation;
using SolviTra.Core.NN.Nets.Common;

namespace SolviTra.Core.NN.Trainer
{
    public class BackgroundFeeder : IFeeder
    {
        private string TrainKey { get; } = "TrainSet";
        private string ValidKey { get; } = "ValidSet";
        private string TestKey { get; } = "TestSet";

        public string InputKey { get; } = "input";
        public string LabelKey { get; } = "label";
        private Dictionary<string, Dictionary<string, ImageInfo>> ClassifiedMap { get; set; } = new Dictionary<string, Dictionary<string, ImageInfo>>();
        private List<ImageInfo> TrainEnqueueValues = new List<ImageInfo>();
        private List<ImageInfo> ValidEnqueueValues = new List<ImageInfo>();
        private List<ImageInfo> TestEnqueueValues = new List<ImageInfo>();
        public IDictionary<string, Queue<IData>> Buffer { get; set; } = new Dictionary<string, Queue<IData>>();

        private List<ImageInfo> TrainValues => ClassifiedMap[TrainKey].Values.ToList();
        /// <summary>
        /// Except compares ImageInfo references (unless equality is overridden), giving the group
        /// images not yet drawn this pass.
        /// </summary>
        private List<ImageInfo> TrainExceptValues => TrainValues.Except(TrainEnqueueValues).ToList();

        private List<ImageInfo> ValidValues => ClassifiedMap[ValidKey].Values.ToList();
        private List<ImageInfo> ValidExceptValues => ValidValues.Except(ValidEnqueueValues).ToList();

        private List<ImageInfo> TestValues => ClassifiedMap[TestKey].Values.ToList();
        private List<ImageInfo> TestExceptValues => TestValues.Except(TestEnqueueValues).ToList();

        private Dictionary<string, ImageInfo> ImageInfosMap => ProjectInfo.ImageInfoList.ImageInfosMap;

        public ProjectInfo ProjectInfo { get; set; }
        public Task LoadingTask { get; set; }
        private Task GroupClassificationTask { get; set; } = null;
        public FeederType  FeederType { get; set; }
        public BackgroundFeeder(ProjectInfo projectInfo)
        {
            ProjectInfo = projectInfo;
            ProjectInfo.ImageInfoList.Removed += ProjectInfo_ImageInfoList_Removed;
            ProjectInfo.ImageInfoList.Added += ProjectInfo_ImageInfoList_Added;
            ProjectInfo.ImageInfoList.Updated += ProjectInfo_ImageInfoList_Updated;
            ProjectInfo.ImageInfoList.GroupAutoSplitted += ProjectInfo_ImageInfoList_GroupAutoSplitted;
        }

        public void ClassifiedMapInit()
        {
            // Under the Buffer lock, so the loader never sees the maps or buffers half rebuilt.
            lock (Buffer)
            {
                ClassifiedMap.Clear();
                ClassifiedMap[TrainKey] = new Dictionary<string, ImageInfo>();
                ClassifiedMap[ValidKey] = new Dictionary<string, ImageInfo>();
                ClassifiedMap[TestKey] = new Dictionary<string, ImageInfo>();
                // Images with group "-" are kept here but never fed.
                ClassifiedMap["-"] = new Dictionary<string, ImageInfo>();

                // Buffers are replaced, so a re-split drops any images already queued.
                Buffer[TrainKey] = new Queue<IData>();
                Buffer[ValidKey] = new Queue<IData>();
                Buffer[TestKey] = new Queue<IData>();

                foreach (var info in ProjectInfo.ImageInfoList.ReadOnlyInfos)
                {
                    // TrainGroup must be one of the four keys created above or the indexer throws;
                    // "-" holds images assigned to no group.
                    ClassifiedMap[info.TrainGroup][info.FullPath] = info;
                }
            }
        }

        public void GroupClassificationTaskRun()
        {
            // Starts the loader at most once per feeder; later calls do nothing. The loader never
            // ends, so it takes a thread of its own rather than one of the pool's.
            if (GroupClassificationTask == null)
            {
                GroupClassificationTask = Task.Factory.StartNew(() => GroupClassificationTaskAction(), TaskCreationOptions.LongRunning);
            }

        }

        private void GroupClassificationTaskAction()
        {
            var rand = new Random();
            // The loop never ends; about every 100 ms it queues one item per group while fewer than
            // ten training items wait, so the buffers stay small.
            while (true)
            {
                Thread.Sleep(100);

                // Loading and enqueuing happen under the Buffer lock, so NextMinibatch waits while
                // images are read from disk.
                lock (Buffer)
                {
                    // Nothing is queued while a group has no image (the trainer then waits for
                    // images in all three groups) or while ten training items still wait.
                    if (TrainValues.Count == 0 || ValidValues.Count == 0 || TestValues.Count == 0 || Buffer[TrainKey].Count >= 10) continue;

                    // Once every image of the group has been queued, the record is cleared so a
                    // new pass begins; each pass draws every image once in random order.
                    if (TrainExceptValues.Count == 0) TrainEnqueueValues.Clear();
                    var trainInfo = TrainExceptValues[rand.Next(TrainExceptValues.Count)];
                    var trainData = new SegGrayInputData();
                    trainData.LoadFromFile(trainInfo.FullPath, ProjectInfo.ImageChannel, new System.Drawing.Rectangle());
                    trainData.SetData(trainInfo);
                    Buffer[TrainKey].Enqueue(trainData);
                    TrainEnqueueValues.Add(trainInfo);

                    if (ValidExceptValues.Count == 0) ValidEnqueueValues.Clear();
                    var validInfo = ValidExceptValues[rand.Next(ValidExceptValues.Count)];
                    var validData = new SegGrayInputData();
                    validData.LoadFromFile(validInfo.FullPath, ProjectInfo.ImageChannel, new System.Drawing.Rectangle());
                    validData.SetData(validInfo);
                    Buffer[ValidKey].Enqueue(validData);
                    ValidEnqueueValues.Add(validInfo);

                    if (TestExceptValues.Count == 0) TestEnqueueValues.Clear();
                    var testInfo = TestExceptValues[rand.Next(TestExceptValues.Count)];
                    var testData = new SegGrayInputData();
                    testData.LoadFromFile(testInfo.FullPath, ProjectInfo.ImageChannel, new System.Drawing.Rectangle());
                    testData.SetData(testInfo);
                    Buffer[TestKey].Enqueue(testData);
                    TestEnqueueValues.Add(testInfo);
                }
            }
        }

        public IDictionary<string, IList<IData>> NextMinibatch(int minibatchCount, string groupKey)
        {
            IDictionary<string, IList<IData>> batch = new Dictionary<string, IList<IData>>();
            batch.Add(InputKey, new List<IData>());

            // Blocks, polling every 5 ms, until minibatchCount items (at least one) of the group
            // are taken, and loops forever if no image is queued for groupKey.
            while (true)
            {
                lock (Buffer)
                {
                    // groupKey must be "TrainSet", "ValidSet" or "TestSet"; other keys throw.
                    if (Buffer[groupKey].Count > 0)
                    {
                        batch[InputKey].Add(Buffer[groupKey].Dequeue());
                        if (batch[InputKey].Count >= minibatchCount)
                            break;
                    }
                }
                Thread.Sleep(5);
            }

            return batch;
        }
        /// <summary>
        /// An image whose group changed is drawn from its new group from then on.
        /// </summary>
        private void ProjectInfo_ImageInfoList_Updated(List<ImageInfo> imageInfos, string type)
        {
            lock (Buffer)
            {
                imageInfos.ForEach(info =>
                {
                    foreach (var group in ClassifiedMap.Values)
                        group.Remove(info.FullPath);
                    ClassifiedMap[info.TrainGroup][info.FullPath] = info;
                });
            }
        }

        private void ProjectInfo_ImageInfoList_Added(List<ImageInfo> imageInfos, string type)
        {
            lock (Buffer)
            {
                imageInfos.ForEach(info =>
                {
                    // Added images go to their group without touching queues, so they enter draws
                    // on the next pass check.
                    if (!ClassifiedMap[info.TrainGroup].ContainsKey(info.FullPath))
                    {
                        ClassifiedMap[info.TrainGroup][info.FullPath] = info;
                    }
                });
            }
        }

        private void ProjectInfo_ImageInfoList_Removed(List<ImageInfo> imageInfos)
        {
            lock (Buffer)
            {
                imageInfos.ForEach(info =>
                {
                    // Removal does not touch the enqueue records or buffers, so an already queued
                    // removed image can still be returned.
                    if (ClassifiedMap[info.TrainGroup].ContainsKey(info.FullPath))
                    {
                        ClassifiedMap[info.TrainGroup].Remove(info.FullPath);
                    }
                });
            }
        }
        private void ProjectInfo_ImageInfoList_GroupAutoSplitted()
        {
            // A regrouping rebuilds the maps from the current image list and discards buffered
            // data.
            ClassifiedMapInit();
        }
        /// <summary>
        /// Splits the images into their groups; the descriptions, buffer size and modes do not
        /// apply, since images are drawn per group at random.
        /// </summary>
        public void Setup(IEnumerable<DataSetDescription> dataSetDescriptions, int bufferSize, bool randomBatchMode = true, bool classBallanceMode = true)
        {
            ClassifiedMapInit();
        }

        /// <summary>
        /// Serves the group of FeederType: BackValidSet and BackTestSet their groups, any other
        /// type the train group.
        /// </summary>
        public IDictionary<string, IList<IData>> NextMinibatch(int minibatchCount)
        {
            var groupKey = FeederType == FeederType.BackValidSet ? ValidKey : FeederType == FeederType.BackTestSet ? TestKey : TrainKey;
            return NextMinibatch(minibatchCount, groupKey);
        }

        public void Run()
        {
            GroupClassificationTaskRun();
        }
    }
}
